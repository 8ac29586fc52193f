// Example: each BelleVia helper once, on what the command line gives. On this machine run it
// through stubs/run, which stands in for the internet services and the serial device:
//   stubs/run dotnet run --project examples/BelleVia -- stubs/WebServices/data/keys.txt
//       Berlin 48.14 11.58 Solar Frankfurt 100 USD https://nominatim.openstreetmap.org/search?q=Wien image.jpg "Hallo"
using System.Globalization;
using System.IO.Ports;
using BelleVia;

if (args.Length < 11)
{
    Console.WriteLine("Arguments: KEYS-FILE CITY LATITUDE LONGITUDE NEWS-QUERY PLACE AMOUNT CURRENCY PAGE IMAGE-FILE SERIAL-TEXT");
    return 1;
}
// Web reads its keys from a list on the internet; when that list is not there, the keys file has
// them, one a line: weather, news, face.
Web.Codes ??= File.ReadAllLines(args[0]);
string Show(double[] readings) => readings == null ? "-" : string.Join(", ", readings);

Console.WriteLine($"Weather in {args[1]} (K, min K, max K, hPa, %): {Show(Wheather.GetWheatherByCity(args[1]))}");
Console.WriteLine($"Weather at {args[2]}, {args[3]}: " + Show(Wheather.GetWheatherByGeographicCoordinates(
    double.Parse(args[2], CultureInfo.InvariantCulture), double.Parse(args[3], CultureInfo.InvariantCulture))));

Console.WriteLine($"\nNews about {args[4]} from the last year:\n");
foreach (NewsArticle article in News.Search(args[4], DateTime.Today.AddYears(-1).ToString("d")))
    Console.Write(article);

Console.WriteLine($"Places named {args[5]}:\n{Web.DetectLocations(args[5], 3)}");

double amount = double.Parse(args[6], CultureInfo.InvariantCulture);
Console.WriteLine($"{amount} EUR = {Web.ConvertEuroToCurrency(amount, args[7]):0.00} {args[7]}");
Console.WriteLine($"{amount} {args[7]} = {Web.ConvertCurrencyToEuro(amount, args[7]):0.00} EUR");

string page = Web.ReadWebpage(args[8]);
Console.WriteLine($"\nPage {args[8]}:\n{page[..Math.Min(page.Length, 300)]}\n");

Console.WriteLine($"Face in {args[9]}: age {Faces.PredictAge(args[9])}, gender {Faces.PredictGender(args[9])}");

// The serial device side (Dev3 of the pair that stubs/run makes) answers in upper case.
using var device = new SerialPort("Dev3", 9600) { ReadTimeout = 5000 };
device.Open();
using var answered = new ManualResetEventSlim();
Serial.Connect(3, data => { Console.WriteLine($"Com3 received: {data.TrimEnd()}"); answered.Set(); });
Serial.Write(args[10] + "\n");
string line = device.ReadLine();
Console.WriteLine($"Dev3 received: {line}");
device.Write(line.ToUpperInvariant() + "\n");
answered.Wait(5000);
Serial.Disconnect();
return 0;
