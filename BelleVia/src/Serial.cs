/// <summary>
/// Holds one port shared by every caller, so a second Connect closes the earlier port and replaces
/// the reference that Write and Disconnect use.
/// </summary>
public static class Serial
{
    static System.IO.Ports.SerialPort _port;

    public static void Connect(int port, System.Action<string> dataReceived)
    {
        Disconnect();
        _port = new System.IO.Ports.SerialPort($"Com{port}", 9600);
        _port.Open();

        // The handler runs on a port event thread, so the callback receives whatever chunk has
        // arrived, which may be a partial line.
        _port.DataReceived += (sender, e) =>
        {
            string data = _port.ReadExisting();
            dataReceived(data);
        };
    }

    public static void Write(string text)
    {
        if (_port != null &&
            _port.IsOpen)
        {
            _port.Write(text);
        }
    }

    public static void Disconnect()
    {
        if (_port != null &&
            _port.IsOpen)
        {
            _port.Close();
        }
    }
}
