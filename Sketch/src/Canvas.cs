using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelleVia;
using BelleVia.Sketch;
using Processing;
using InputKey = System.Windows.Input.Key;

namespace BelleVia.Sketch;

/// <summary>
/// Класс Canvas представляет собой графический холст для рисования.
/// </summary>
public partial class Canvas
{
    /// <summary>
    /// Этот атрибут предназначен для вспомогательной библиотеки.
    /// </summary>
    BelleVia.CanvasWindow _window = null;

    /// <summary>
    /// Этот атрибут предназначен для вспомогательной библиотеки.
    /// </summary>
    readonly BelleVia.Sketch.Playground _playground;

    /// <summary>
    /// Set by any key down in the window and cleared by any key up. It is a single flag, not a
    /// count of held keys.
    /// </summary>
    bool _isKeyPressed = false;
    /// <summary>
    /// Этот атрибут предназначен для вспомогательной библиотеки.
    /// </summary>
    readonly HighResolutionTimer _timer;

    /// <summary>
    /// Эта процедура предназначена для вспомогательной библиотеки.
    /// </summary>
    long _elapsedMilliseconds = 0;

    /// <summary>
    /// Only the timer handler reads this. Draw calls from mouse and keyboard events are not gated
    /// by it.
    /// </summary>
    bool _loop = true;
    /// <summary>
    /// Incremented on the timer thread before the loop check, so it keeps counting ticks while
    /// NoLoop is in effect and the Timer callback is skipped.
    /// </summary>
    double _frameCount = 0;
    /// <summary>
    /// Set by the first tick whose Timer and Draw callbacks were not blocked; under NoLoop no later
    /// tick runs them.
    /// </summary>
    bool _ranOnce;

    /// <summary>
    /// These defaults match what ClearAndResetStyle restores: white fill, black stroke, weight 1,
    /// centre modes.
    /// </summary>
    Brush _fill = Brushes.White;
    Brush _stroke = Brushes.Black;
    double _strokeWeight = 1;
    // StrokeCaps value of the current line ends.
    int _strokeCap = 0;
    EllipseModes _ellipseMode = EllipseModes.Center;
    RectModes _rectMode = RectModes.Center;

    double _textSize = 12;
    string _fontFamily = "Consolas";
    Brush _textColor = Brushes.Black;

    // Текущее преобразование координат (то, что применяется в push/pop, translate, rotate и т. д.)
    BelleVia.Sketch.Matrix3D _matrix = BelleVia.Sketch.Matrix3D.Identity;

    /// <summary>
    /// Mode3D moves the origin to the canvas centre on every matrix reset and enables lights,
    /// meshes and BuildGeometry. Mode2D keeps the origin at the top-left.
    /// </summary>
    CanvasModes _canvasMode = CanvasModes.Mode2D;

    // Orbit control: the drag started in the canvas, the accumulated camera and its inertia.
    bool _pressedInCanvas;
    /// <summary>
    /// Angles in radians that accumulate across frames; only OrbitControl changes them.
    /// </summary>
    double _orbitYaw, _orbitPitch;
    double _orbitPanX, _orbitPanY;
    double _rotateVelocityX, _rotateVelocityY;
    double _moveVelocityX, _moveVelocityY;
    double _zoomVelocity;
    /// <summary>
    /// Multiplier kept within 0.1..10. At 1 the scene stays on the screen plane.
    /// </summary>
    double _orbitZoom = 1;
    /// <summary>
    /// NaN means there is no previous sample, so the first OrbitControl call sees a zero drag
    /// instead of a jump. MouseDown resets them to the press point.
    /// </summary>
    double _orbitLastX = double.NaN, _orbitLastY = double.NaN;
    // Last-seen wheel value, to convert the cumulative wheel into a delta.
    double _orbitLastWheel = double.NaN;

    // The fill is coloured by the surface normal (NormalMaterial).
    bool _normalMaterial;

    // Lights: lights/noLights reset all of them.
    readonly List<(double R, double G, double B)> _ambientLights = new();
    /// <summary>
    /// Directions are stored normalised. Colours here and in the other light lists are 0..1, the
    /// 0..255 arguments divided by 255.
    /// </summary>
    readonly List<(double R, double G, double B, double DirX, double DirY, double DirZ)> _directionalLights = new();
    /// <summary>
    /// Positions are stored as given and carried through _view only at shading time. They follow
    /// the reset matrix and the orbit, but not translate or rotate calls made after them. At most
    /// five are kept.
    /// </summary>
    readonly List<(double R, double G, double B, double X, double Y, double Z)> _pointLights = new();
    // A spot light: colour, position, direction (unit vector) with the cos of its half opening angle and concentration.
    readonly record struct SpotLightSource(double R, double G, double B, double X, double Y, double Z,
                                           double DirX, double DirY, double DirZ, double CosAngle, double Concentration);
    /// <summary>
    /// At most four are kept; further SpotLight calls are ignored.
    /// </summary>
    readonly List<SpotLightSource> _spotLights = new();
    (double Constant, double Linear, double Quadratic) _falloff = (1, 0, 0);

    // View matrix of the current draw iteration: the reset matrix at its start,
    // plus the orbit control applied to it. The lights are carried through it.
    BelleVia.Sketch.Matrix3D _view = BelleVia.Sketch.Matrix3D.Identity;

    // push()/pop() stack
    readonly record struct DrawingState(BelleVia.Sketch.Matrix3D Matrix, Brush Fill, Brush Stroke, double StrokeWeight, int StrokeCap,
                                        EllipseModes EllipseMode, RectModes RectMode, double TextSize, string FontFamily, Brush TextColor,
                                        bool NormalMaterial, (double R, double G, double B)[] AmbientLights,
                                        (double R, double G, double B, double DirX, double DirY, double DirZ)[] DirectionalLights,
                                        (double R, double G, double B, double X, double Y, double Z)[] PointLights,
                                        SpotLightSource[] SpotLights, (double Constant, double Linear, double Quadratic) Falloff,
                                        int BezierOrder, double SplineTightness, SplineEnds SplineEnds);
    /// <summary>
    /// Pop on an empty stack does nothing. The view, the canvas mode and any shape being built are
    /// not part of the saved state.
    /// </summary>
    readonly Stack<DrawingState> _states = new();

    /// <summary>
    /// WPF windows need an STA thread. A failure to switch the apartment is swallowed, so the type
    /// initializer itself never throws and the thread is left as it was.
    /// </summary>
    static Canvas()
    {
        try
        {
            Thread.CurrentThread.SetApartmentState(ApartmentState.Unknown);
            Thread.CurrentThread.SetApartmentState(ApartmentState.STA);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Преобразует исключение скрипта в текст сообщения для консоли.
    /// </summary>
    public static Func<Exception, string> ExceptionHandler { get; set; }

    /// <summary>
    /// Колбэк, вызываемый при каждом обновлении холста. Внутри вызова можно рисовать фигуры.
    /// </summary>
    public Action Draw { get; set; }

    /// <summary>
    /// Колбэк, вызываемый при нажатии клавиши.
    /// </summary>
    public Action KeyPressed { get; set; }

    /// <summary>
    /// Колбэк, вызываемый при нажатии кнопки мыши в холсте.
    /// </summary>
    public Action MousePressed { get; set; }

    /// <summary>
    /// Колбэк, вызываемый с частотой таймера (60 раз в секунду).
    /// </summary>
    public Action Timer { get; set; }

    /// <summary>
    /// Последняя нажатая клавиша как символ.
    /// </summary>
    public char Key { get; private set; }

    /// <summary>
    /// Код последней нажатой клавиши.
    /// </summary>
    public KeyCodes KeyCode { get; private set; }

    /// <summary>
    /// Создаёт холст с колбэком таймера.
    /// </summary>
    public Canvas(Action timer) : this(double.NaN, double.NaN, null, null, timer, null)
    {
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public Canvas(double w = double.NaN, double h = double.NaN, Action draw = null, Action keyPressed = null, Action timer = null, Action mousePressed = null)
    {
        Draw = draw;
        KeyPressed = keyPressed;
        Timer = timer;
        MousePressed = mousePressed;

        _window = new BelleVia.CanvasWindow();

        // The timer is stopped first so no further tick dispatches to the closed window. _window
        // is then cleared; PrintLn and the tick handler test it for null.
        _window.Closed += (object s, EventArgs e) =>
        {
            _timer?.Stop(false);
            Closed?.Invoke();
            _window = null;
        };

        _playground = new BelleVia.Sketch.Playground(_window.Playground);
        _window.Playground.Focus();
        _playground.Background = Brushes.Transparent;
        // Any mouse movement over the playground reruns Draw, in addition to the timer.
        _window.Playground.MouseMove += (object s, MouseEventArgs e) => Callback(Draw);
        _window.Playground.TextInput += (object s, TextCompositionEventArgs e) =>
        {
            // Alt combinations arrive in SystemText with Text empty. Key becomes '\0' when neither
            // carries a character.
            string str = e.Text.Length > 0 ? e.Text : e.SystemText;
            Key = str.Length > 0 ? str[0] : '\0';
            Callback(KeyPressed);
        };

        // Recording the press point makes the first orbit drag start from here. The flag marks the
        // drag as begun inside the canvas, so OrbitControl accepts it.
        _window.Playground.MouseDown += (object s, MouseButtonEventArgs e) => { _pressedInCanvas = true; _orbitLastX = MouseX; _orbitLastY = MouseY; Callback(MousePressed); };
        _window.Playground.MouseUp += (object s, MouseButtonEventArgs e) => Callback(Draw);
        _window.Playground.KeyDown += (object s, KeyEventArgs e) => Callback(Draw);

        // Registered on the window, so keys are seen whichever child has focus. Draw runs on every
        // key down, modifiers included, before the KeyPressed filtering below.
        Keyboard.AddKeyDownHandler(_window, (object s, KeyEventArgs e) =>
        {
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = (e.Key == InputKey.System) ? e.SystemKey : e.Key;
            _isKeyPressed = true;

            KeyCode = key;

            Callback(Draw);
            // Keys that produce text are reported through TextInput, which honours the
            // keyboard layout and composed characters. Here KeyPressed fires only for
            // keys without text and for Ctrl combinations (without Alt).
            bool ctrlWithoutAlt = Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && !Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

            // Examples: a plain letter is left to TextInput, F5 fires KeyPressed here, Ctrl+S
            // fires here, and Shift alone never fires.
            if (IsModifierKey(key) || (!ctrlWithoutAlt && !IsNonTextKey(key))) {
                return;
            }

            // Marking these handled keeps WPF from using Tab, arrows and page keys for focus
            // navigation or scrolling. It also stops Ctrl shortcuts from reaching other handlers.
            if (ctrlWithoutAlt || IsNavigationKey(key)) {
                e.Handled = true;
            }

            // These keys have no character, so scripts tell them apart by KeyCode.
            Key = '\0';
            Callback(KeyPressed);
        });

        Keyboard.AddKeyUpHandler(_window, (object s, KeyEventArgs e) =>
        {
            _isKeyPressed = false;

            Callback(Draw);
        });

        // Millis counts from construction, not from the moment the window loads and the timer
        // starts.
        DateTime startTime = DateTime.Now;
        _elapsedMilliseconds = 0;
        // 16.67 ms gives 60 ticks per second; FrameRate changes this interval.
        _timer = new HighResolutionTimer(16.666666f); // произойдёт 60 раз в секунду

        _timer.Elapsed += (object s, HighResolutionTimerElapsedEventArgs e) =>
         {
             // Runs on the timer's thread, not the UI thread, so everything touching WPF goes
             // through the dispatcher below.
             _frameCount++;

             _elapsedMilliseconds = (long)(DateTime.Now - startTime).TotalMilliseconds;

             if (_loop || (!_loop && !_ranOnce))
             {
                 try
                 {
                     // Invoke blocks the timer thread until the Timer and Draw callbacks finish.
                     // Background priority lets input and rendering go first. After closing,
                     // _window is null and nothing is dispatched.
                     _window?.Dispatcher.Invoke(new Action(() => { _ranOnce |= !Sketch.ScriptDebug.CallbacksBlocked; Callback(Timer); Callback(Draw); }), System.Windows.Threading.DispatcherPriority.Background);
                 }
                 catch (Exception ex)
                 {
                     // To explain why the script stopped: always write the exception
                     // into the window's console. A registered ExceptionHandler
                     // may transform the message.
                     string message = $"{ex.Message} (in method '{ex.TargetSite}')";

                     // Callback handles the callbacks' own exceptions; only what
                     // Dispatcher.Invoke or an ExceptionHandler throws arrives here.
                     if (ExceptionHandler != null)
                         message = ExceptionHandler(ex);

                     PrintLn(message);

                     // Stop after the exception so the script does not repeat the
                     // same error at every frame.
                     _timer.Stop(true);
                 }
             }
         };

        // The timer starts only once the window is loaded, so the first tick sees a laid-out
        // playground.
        _window.Loaded += (object s, RoutedEventArgs e) => _timer.Start();
        // NaN keeps the window's own default size.
        if (!double.IsNaN(w)) _window.Width = w;
        if (!double.IsNaN(h)) _window.Height = h;
        _window?.Show();
        // UpdateLayout forces a layout pass, so ActualWidth and ActualHeight are valid right after
        // construction, for example for ResetMatrix in Mode3D.
        _window?.UpdateLayout();

    }


    /// <summary>
    /// Создаёт новый холст. Размер по умолчанию — 100×100.
    /// </summary>
    public static Canvas Create(double w = double.NaN, double h = double.NaN,
        Action draw = null, Action keyPressed = null, Action timer = null, Action mousePressed = null)
    {
        return new Canvas(w, h, draw, keyPressed, timer, mousePressed);
    }

    /// <summary>
    /// Циклически повторяет выполнение draw.
    /// </summary>
    public void Loop() => _loop = true;

    /// <summary>
    /// Останавливает циклическое выполнение draw.
    /// </summary>
    public void NoLoop() => _loop = false;

    /// <summary>
    /// Текущий интервал между кадрами в миллисекундах.
    /// </summary>
    public double FrameInterval() => _timer.Interval;

    /// <summary>
    /// Устанавливает либо читает частоту кадров. По умолчанию 60 кадров в секунду.
    /// </summary>
    public void FrameRate(double frameRate) => _timer.Interval = (float)(frameRate == 0 ? 0 : 1000.0 / frameRate);

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public double FrameRate() => 1000f / _timer.Interval;

    /// <summary>
    /// Количество пройденных кадров с запуска.
    /// </summary>
    public double FrameCount() => _frameCount;

    /// <summary>
    /// Миллисекунды с начала работы программы.
    /// </summary>
    public long Millis() => _elapsedMilliseconds;

    /// <summary>
    /// Ширина холста.
    /// </summary>
    public double Width
    {
        get => _playground.ActualWidth;
        set
        {
            // UpdateLayout makes the new size readable through Width and ActualWidth straight
            // away.
            _window.Width = value;
            _window.UpdateLayout();
        }
    }

    /// <summary>
    /// Высота холста.
    /// </summary>
    public double Height
    {
        get => _playground.ActualHeight;
        set
        {
            _window.Height = value;
            _window.UpdateLayout();
        }
    }

    /// <summary>
    /// X-координата левого верхнего угла окна.
    /// </summary>
    public double X
    {
        get => _window.Left;
        set => _window.Left = value;
    }

    /// <summary>
    /// Y-координата левого верхнего угла окна.
    /// </summary>
    public double Y
    {
        get => _window.Top;
        set => _window.Top = value;
    }

    /// <summary>
    /// Последняя координата нажатия по X (внутри холста).
    /// </summary>
    public double MouseX => _playground.MouseX;

    /// <summary>
    /// Последняя координата нажатия по Y (внутри холста).
    /// </summary>
    public double MouseY => _playground.MouseY;

    /// <summary>
    /// A bit mask of the buttons held right now, not of the last event: 1 left, 2 right, 4 middle.
    /// Left plus middle gives 5.
    /// </summary>
    static int Buttons => (Mouse.LeftButton == MouseButtonState.Pressed ? 1 : 0) |
                          (Mouse.RightButton == MouseButtonState.Pressed ? 2 : 0) |
                          (Mouse.MiddleButton == MouseButtonState.Pressed ? 4 : 0);

    /// <summary>
    /// Левая или правая кнопка мыши нажата в данный момент.
    /// </summary>
    public bool MouseIsPressed => (Buttons & 1) != 0 || (Buttons & 2) != 0;

    /// <summary>
    /// Какая кнопка мыши нажата в данный момент; MouseButtons.None, если ни одна.
    /// </summary>
    public static MouseButtons MouseButton
    {
        get
        {
            // Checked in the order left, right, middle, so with several buttons held only the
            // first is reported.
            if ((Buttons & 1) != 0) return MouseButtons.Left;
            if ((Buttons & 2) != 0) return MouseButtons.Right;
            if ((Buttons & 4) != 0) return MouseButtons.Middle;
            return MouseButtons.None;
        }
    }

    /// <summary>
    /// Правая кнопка мыши нажата в данный момент.
    /// </summary>
    public static bool MouseRightIsPressed => (Buttons & 2) != 0;

    /// <summary>
    /// Любая клавиша клавиатуры нажата в данный момент.
    /// </summary>
    public bool KeyIsPressed => _isKeyPressed;

    /// <summary>
    /// Колбэк, вызываемый при закрытии окна.
    /// </summary>
    public Action Closed { get; set; }

    /// <summary>
    /// Goes through int, truncating toward zero: 127.9 gives 127.
    /// </summary>
    internal static byte ToByte(double v) => (byte)(int)v;

    /// <summary>
    /// Arguments here are in A, R, G, B order, while the public overloads take alpha last.
    /// </summary>
    static SolidColorBrush NewBrush(double a, double r, double g, double b) => new SolidColorBrush(Color.FromArgb(ToByte(a), ToByte(r), ToByte(g), ToByte(b)));

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Fill(double r, double g, double b, double a)
    {
        _fill = NewBrush(a, r, g, b);

        // A fill ends the normal material.
        _normalMaterial = false;
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Fill(double r, double g, double b) { Fill(r, g, b, 255); }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Fill(double c) { Fill(c, c, c); }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Fill(double gray, double alpha) => Fill(gray, gray, gray, alpha);

    /// <summary>
    /// Устанавливает цвет заливки по имени цвета (например, "Red", "Blue", "#FF0000").
    /// </summary>
    public void Fill(string color)
    {
        _fill = CreateBrush(color);

        // Same semantics as Fill(double r, double g, double b, double a) above.
        _normalMaterial = false;
    }

    /// <summary>
    /// Отключает заливку: дальнейшие фигуры будут прозрачными внутри.
    /// </summary>
    public void NoFill()
    {
        // Looked up by name on Brushes; the result is the shared Transparent brush.
        Type t = typeof(Brushes);
        _fill = (SolidColorBrush)t.GetProperty("Transparent").GetValue(null, null);
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Stroke(double r, double g, double b, double a)
    {
        _stroke = NewBrush(a, r, g, b);
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Stroke(double gray, double alpha) => Stroke(gray, gray, gray, alpha);

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Stroke(double r, double g, double b) { Stroke(r, g, b, 255); }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Stroke(double c) { Stroke(c, c, c); }

    /// <summary>
    /// Устанавливает цвет обводки по имени цвета (например, "Red", "Blue", "#FF0000").
    /// </summary>
    public void Stroke(string color)
    {
        _stroke = CreateBrush(color);
    }

    /// <summary>
    /// Убирает контур у дальнейших фигур.
    /// </summary>
    public void NoStroke() => Stroke("Transparent");

    /// <summary>
    /// Толщина линии в пикселях.
    /// </summary>
    public void StrokeWeight(double w)
    {
        _strokeWeight = w;
    }

    /// <summary>
    /// Способ завершения концов линий.
    /// </summary>
    public void StrokeCap(StrokeCaps strokeCap)
    {
        _strokeCap = (int)strokeCap;
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Background(double r, double g, double b, double a)
    {
        // ClearAndResetStyle sets the background to transparent, so the new colour must be applied
        // after it.
        ClearAndResetStyle();
        _playground.Background = NewBrush(a, r, g, b);
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Background(double r, double g, double b) => Background(r, g, b, 255);

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Background(double c) => Background(c,c,c);

    /// <summary>
    /// Устанавливает цвет фона по имени цвета (например, "Red", "Blue", "#FF0000").
    /// Холст при этом очищается.
    /// </summary>
    public void Background(string color)
    {
        ClearAndResetStyle();
        _playground.Background = CreateBrush(color);
    }

    static Brush CreateBrush(string color)
    {
        Brush brush;
        // Hex strings go through ColorConverter. Anything else must be the exact, case-sensitive
        // name of a Brushes property.
        if (color.StartsWith("#"))
        {
            Color col = (Color)ColorConverter.ConvertFromString(color);
            brush = new SolidColorBrush(col);
        }
        else
        {
            var prop = typeof(Brushes).GetProperty(color);
            brush = (Brush)prop.GetValue(null, null);
        }
        return brush;
    }

    /// <summary>
    /// Устанавливает курсор над холстом. Значение — имя свойства Cursors (например, "Arrow", "Hand").
    /// </summary>
    public void Cursor( string cursor = "Arrow")
    {
        Type t = typeof(Cursors);        
        // The name must match a Cursors property exactly. The cursor is set on the inner canvas
        // only.
        Cursor ncursor = (Cursor)t.GetProperty(cursor).GetValue(null, null);
        _playground.Canvas.Cursor = ncursor;
    }

    /// <summary>
    /// Очищает холст: убирает все фигуры и сбрасывает состояние (цвета, размеры текста, курсор).
    /// </summary>
    public void Clean()
    {
        ClearAndResetStyle();
        // Returning to Mode2D also resets the matrix and the view.
        CanvasMode(CanvasModes.Mode2D);
    }

    void ClearAndResetStyle()
    {
        // Resets style only. Transforms, lights, stroke cap, spline and Bézier settings and the
        // push stack are kept. Fill(255) also ends the normal material.
        _playground.Clear();
        _playground.Background = Brushes.Transparent;
        Stroke(0);
        Fill(255);
        StrokeWeight(1);
        EllipseMode(EllipseModes.Center);
        RectMode(RectModes.Center);
        TextSize(12);
        TextFont("Consolas");
        TextColor("Black");
        Cursor("Arrow");
    }

    // A shape follows the current transform (_matrix). Inside BuildGeometry the
    // shape is added to the geometry being built.
    Elem NewShape(ElemKinds kind, double left, double top)
    {
        // The element is placed by the 2D part of the current matrix. The full 3D matrix serves
        // the builder and the shading below.
        Elem elem = NewShape(kind, left, top, _matrix.To2D());

        if (_building != null)
        {
            _building.AddFlat(elem, _matrix);
            return elem;
        }

        // With lights or the normal material, the flat shape is shaded by the
        // normal of its transformed plane.
        if (IsShaded)
        {
            // The images of the origin and of the unit x and y axes span the shape's plane. Their
            // cross product is its normal, and the origin is where it is lit.
            var o = _matrix.Apply(0, 0, 0);
            var ex = _matrix.Apply(1, 0, 0);
            var ey = _matrix.Apply(0, 1, 0);
            double shade = Shade(Cross(
                (ex.X - o.X, ex.Y - o.Y, ex.Z - o.Z), (ey.X - o.X, ey.Y - o.Y, ey.Z - o.Z)), o);

            // Shade returns −1 when there is nothing to shade, and the fill set above then stays.
            if (shade >= 0) elem.Fill = new SolidColorBrush(ColorUtil.FromUInt32((uint)shade));
        }

        return elem;
    }

    // NewShape variant with an explicit transform.
    Elem NewShape(ElemKinds kind, double left, double top, Matrix transform)
    {
        Elem elem = new Elem(kind, _building != null)
        {
            Transform = transform,
            StrokeThickness = _strokeWeight,
            Stroke = _stroke,
            Fill = _fill,
            Left = left,
            Top = top
        };

        _playground.Add(elem);
        return elem;
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void EllipseMode(EllipseModes mode) { _ellipseMode = mode; }

 
    /// <summary>
    /// Рисует эллипс. По умолчанию координаты задают центр, w и h — ширину и высоту (диаметры).
    /// </summary>
    public CanvasElement Ellipse(double x = 0, double y = 0, double w = 10, double h = -1)
    {
        // A negative height, the −1 default, means a circle of diameter w.
        if (h < 0) h = w;

        // В эллипсе по умолчанию x и y это центр, w/h это диаметры
        if (_ellipseMode == EllipseModes.Center) { x -= w / 2; y -= h / 2; }

        // Example in Center mode: Ellipse(50, 50, 20) gives left 40, top 40, 20 × 20.
        w = Math.Max(w, 0);
        h = Math.Max(h, 0);
        Elem elem = NewShape(ElemKinds.Ellipse, x, y);
        elem.Width = w;
        elem.Height = h;
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Рисует круг. Параметры те же, что и у Ellipse, но ширина и высота совпадают. Координаты x и y — это центр круга, если не поменяли этот режим.
    /// </summary>
    public CanvasElement Circle(double x = 0, double y = 0, double r = 10)
    {
        // r is passed as both diameters: Circle(0, 0, 10) is 10 px across.
        return Ellipse(x, y, r, r);
    }

    /// <summary>
    /// Устанавливает режим позиционирования прямоугольника.
    /// </summary>
    public void RectMode(RectModes mode) { _rectMode = mode; }

    /// <summary>
    /// Рисует прямоугольник с текущими настройками.
    /// </summary>
    public CanvasElement Rect(double x = 0, double y = 0, double w = 10, double h = 20)
    {
        // Example in Center mode: Rect(50, 50, 10, 20) gives left 45, top 40.
        if (_rectMode == RectModes.Center) { x -= w / 2; y -= h / 2; }
        w = Math.Max(w, 0);
        h = Math.Max(h, 0);
        Elem elem = NewShape(ElemKinds.Rect, x, y);
        elem.Width = w;
        elem.Height = h;
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Рисует квадрат. Параметры те же, что и у Rect, но ширина и высота совпадают.
    /// </summary>
    public CanvasElement Square(double x = 0, double y = 0, double w = 10)
    {
        return Rect(x, y, w, w);
    }

    /// <summary>
    /// Рисует линию. Вид концов линии задаётся через StrokeCap.
    /// </summary>
    public CanvasElement Line(double x1 = 0, double y1 = 0, double x2 = 10, double y2 = 10)
    {
        // The element sits at 0, 0 with endpoints in shape coordinates; only the transform places
        // it.
        Elem elem = NewShape(ElemKinds.Line, 0, 0);
        elem.Cap = _strokeCap;
        elem.Points = new[] { x1, y1, x2, y2 };
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Рисует треугольник.
    /// </summary>
    public CanvasElement Triangle(double x1 = 0, double y1 = 0, double x2 = 0, double y2 = 10, double x3 = 10, double y3 = 10)
    {

        Elem elem = NewShape(ElemKinds.Polygon, 0, 0);
        elem.Points = new[] { x1, y1, x2, y2, x3, y3 };
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Рисует четырёхуголник.
    /// </summary>
    public CanvasElement Quad(double x1 = 0, double y1 = 0, double x2 = 10, double y2 = 0, double x3 = 10, double y3 = 10, double x4 = 0, double y4 = 10)
    {
        Elem elem = NewShape(ElemKinds.Polygon, 0, 0);
        elem.Points = new[] { x1, y1, x2, y2, x3, y3, x4, y4 };
        return new CanvasElement(elem);
    }

    // Catmull–Rom through the points, built as cubic Béziers (with the
    // current tightness on the tangents).
    /// <summary>
    /// Рисует катмулл-ромовый сплайн по четырём опорным точкам. С spline_ends и spline_tightness можно устанавливать несколько свойств. Лучше смотрите на примеры.
    /// </summary>
    public CanvasElement Spline(double x1, double y1, double x2, double y2, double x3, double y3, double x4, double y4)
    {
        // SplineEnds.Include duplicates the first and the last points, so the
        // curve passes through them.
        bool include = _splineEnds == SplineEnds.Include;
        // Without Include only the segment between the second and third points is drawn, and the
        // outer points only shape its tangents. With Include the segments 1→2, 2→3 and 3→4 are
        // drawn.
        double[] px = include ? new[] { x1, x1, x2, x3, x4, x4 } : new[] { x1, x2, x3, x4 };
        double[] py = include ? new[] { y1, y1, y2, y3, y4, y4 } : new[] { y1, y2, y3, y4 };

        // 1/6 is the Catmull–Rom spline at _splineTightness 0 (the default).
        double k = (1 - _splineTightness) / 6;
        // At tightness 1, k is 0, every control point sits on its end point and the segments are
        // straight. Num keeps the path text in the invariant culture, so a comma decimal separator
        // can't break the parse.
        var d = new System.Text.StringBuilder($"M {Num(px[1])} {Num(py[1])}");

        for (int i = 1; i + 2 < px.Length; i++)
        {
            // Example with k = 1/6 and x values 0, 0, 60, 120 (Include): c1x = 0 + 60/6 = 10 and
            // c2x = 60 − 120/6 = 40.
            double c1x = px[i] + (px[i + 1] - px[i - 1]) * k, c1y = py[i] + (py[i + 1] - py[i - 1]) * k;
            double c2x = px[i + 1] - (px[i + 2] - px[i]) * k, c2y = py[i + 1] - (py[i + 2] - py[i]) * k;
            d.Append($" C {Num(c1x)} {Num(c1y)} {Num(c2x)} {Num(c2y)} {Num(px[i + 1])} {Num(py[i + 1])}");
        }

        Elem elem = NewShape(ElemKinds.Path, 0, 0);
        elem.Path = d.ToString();
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Рисует прямые линии, соединяя точки с координатами (x[0], y[0]), (x[1], y[1]) и так далее.
    /// Контур остаётся открытым.
    /// </summary>
    public CanvasElement Polyline(double[] x, double[] y)
    {
        if (x.Length != y.Length)
            throw new ArgumentException("x and y must have the same array length.");

        // x and y interleave by index: x = {0, 10} and y = {5, 15} become {0, 5, 10, 15}.
        double[] points = new double[x.Length * 2];

        for (int i = 0; i < x.Length; i++)
        {
            points[i * 2] = x[i];
            points[i * 2 + 1] = y[i];
        }

        Elem elem = NewShape(ElemKinds.Polyline, 0, 0);
        elem.Cap = _strokeCap;
        elem.Points = points;
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Рисует изображение по пути к файлу. Координаты без изменений.
    /// </summary>
    public CanvasElement Image(string path, double x = 0, double y = 0)
    {
        // The element gets the bitmap's pixel size. It bypasses NewShape, so it has no stroke or
        // fill, is not shaded and is not passed to a geometry being built.
        BitmapImage bitmap = Sketch.ImageLoader.Load(path);

        Elem elem = new Elem(ElemKinds.Image, _building != null)
        {
            Transform = _matrix.To2D(),
            Source = bitmap,
            Left = x,
            Top = y,
            Width = bitmap.PixelWidth,
            Height = bitmap.PixelHeight
        };

        _playground.Add(elem);
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Рисует точку — маленький диск диаметром 1 пиксель. Вычисляется как Circle(x, y, 1).
    /// </summary>
    public CanvasElement Point(double x = 0, double y = 0) => Circle(x, y, 1);

    // A number for path data, round-trip formatted in the invariant culture.
    static string Num(double v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Рисует дугу между начальной и конечной точками, используя значения ширины и высоты. Результат обычно получается не очень точным, но если использовать свойство strokeSize с большим значением, то всё сгладится.
    /// </summary>
    public CanvasElement Arc(double x1, double y1, double x2, double y2, double w, double h, double angleRotation = 0, bool clockwise = true)
    {
        Elem elem = NewShape(ElemKinds.Path, 0, 0);
        // The large-arc flag is always 1, so of the two arcs joining the endpoints the longer one
        // is drawn. clockwise sets the sweep flag.
        elem.Path = $"M {Num(x1)} {Num(y1)} A {Num(w)} {Num(h)} {Num(angleRotation)} 1 {(clockwise ? 1 : 0)} {Num(x2)} {Num(y2)}";
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Рисует кривую Безье.
    /// </summary>
    public CanvasElement Bezier(double xStart, double yStart, double x1, double y1, double x2, double y2, double x3, double y3, bool isClosed = false)
    {
        Elem elem = NewShape(ElemKinds.Path, 0, 0);
        // Z adds a straight edge back to the start point.
        elem.Path = $"M {Num(xStart)} {Num(yStart)} C {Num(x1)} {Num(y1)} {Num(x2)} {Num(y2)} {Num(x3)} {Num(y3)}{(isClosed ? " Z" : "")}";
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Устанавливает размер шрифта для текста.
    /// </summary>
    public void TextSize(double textSize) { _textSize = textSize; }

    /// <summary>
    /// Устанавливает семейство шрифта для текста. Нужно указывать точное название шрифта.
    /// </summary>
    public void TextFont(string textFont) { _fontFamily = textFont; }

    /// <summary>
    /// Устанавливает цвет текста (RGB).
    /// </summary>
    public void TextColor(double r, double g, double b) => TextColor(r, g,b, 255);

    /// <summary>
    /// Устанавливает цвет текста (серый).
    /// </summary>
    public void TextColor(double c) => TextColor(c, c, c);

    /// <summary>
    /// Устанавливает цвет текста (RGBA).
    /// </summary>
    public void TextColor( double r, double g, double b, double a)
    {
        _textColor = NewBrush(a, r, g, b);
    }

    /// <summary>
    /// Устанавливает цвет текста по имени цвета (например, "Red", "Blue", "#FF0000").
    /// </summary>
    public void TextColor(string color)
    {
        _textColor = CreateBrush(color);
    }

    /// <summary>
    /// Выводит текст в холст. Координаты задают левый верхний угол блока текста.
    /// </summary>
    /// <param name="text">Текст для вывода.</param>
    /// <param name="x">X-координата блока текста.</param>
    /// <param name="y">Y-координата блока текста.</param>
    /// <param name="w">Ширина блока текста, nan — та же, что холста.</param>
    /// <param name="h">Высота блока текста, nan — та же, что холста.</param>
    public CanvasElement Text(object text, double x = 0, double y = 0, double w = double.NaN, double h = double.NaN)
    {
        Elem elem = new Elem(ElemKinds.Text, _building != null)
        {
            Transform = _matrix.To2D(),
            Text = text.ToString(),
            FontSize = _textSize,
            TextColor = _textColor,
            FontFamily = _fontFamily,
            Wrap = true,   // text wraps at the block width, not only at \n.
            Left = x,
            Top = y
        };

        // NaN or non-positive sizes leave the element's width or height unset.
        if (!double.IsNaN(w) && w > 0) elem.Width = w;
        if (!double.IsNaN(h) && h > 0) elem.Height = h;
        _playground.Add(elem);
        return new CanvasElement(elem);
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    void Transform(Sketch.Matrix3D m) => _matrix = m * _matrix;
    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void ApplyMatrix(double a, double b, double c, double d, double e, double f)
    {
        Transform(Sketch.Matrix3D.From2D(a, b, c, d, e, f));
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void ApplyMatrix(double a, double b, double c, double d, double e, double f, double g, double h, double i, double j, double k, double l, double m, double n, double o, double p)
    {
        ApplyMatrix(new[] { a, b, c, d, e, f, g, h, i, j, k, l, m, n, o, p });
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void ApplyMatrix(double[] matrix)
    {
        // A null array matches neither pattern and reaches the ArgumentException.
        if (matrix is { Length: 6 })
        {
            ApplyMatrix(matrix[0], matrix[1], matrix[2], matrix[3], matrix[4], matrix[5]);
        }
        else if (matrix is { Length: 16 })
        {
            // Only twelve values are used. Indices 3, 7, 11 and 15 (the fourth column when read
            // row by row) are ignored.
            Transform(new Sketch.Matrix3D(
                matrix[0], matrix[1], matrix[2], matrix[4], matrix[5], matrix[6],
                matrix[8], matrix[9], matrix[10], matrix[12], matrix[13], matrix[14]));
        }
        else
        {
            throw new ArgumentException("The matrix must have 6 values (a, b, c, d, e, f) or 16 values (4x4).");
        }
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void ResetMatrix() => _matrix = _canvasMode == CanvasModes.Mode3D ? Sketch.Matrix3D.Translate(_playground.ActualWidth / 2, _playground.ActualHeight / 2, 0) : Sketch.Matrix3D.Identity;

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void CanvasMode(CanvasModes mode)
    {
        _canvasMode = mode;
        ResetMatrix();

        // The view starts from the reset matrix of the new mode.
        _view = _matrix;
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Rotate(double angle) => Transform(Sketch.Matrix3D.RotateZ(angle));

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void RotateX(double angle) => Transform(Sketch.Matrix3D.RotateX(angle));

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void RotateY(double angle) => Transform(Sketch.Matrix3D.RotateY(angle));

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void RotateZ(double angle) => Transform(Sketch.Matrix3D.RotateZ(angle));

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Translate(double x, double y, double z = 0) => Transform(Sketch.Matrix3D.Translate(x, y, z));

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Scale(double s) => Scale(s, s, s);

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void Scale(double x, double y, double z = 1) => Transform(Sketch.Matrix3D.Scale(x, y, z));

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void ShearX(double angle) => Transform(Sketch.Matrix3D.From2D(1, 0, Math.Tan(angle), 1, 0, 0));

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void ShearY(double angle) => Transform(Sketch.Matrix3D.From2D(1, Math.Tan(angle), 0, 1, 0, 0));

    // ---- Lighting (only for Mode3D) ----

    bool IsShaded => _canvasMode == CanvasModes.Mode3D && (_normalMaterial || _ambientLights.Count + _directionalLights.Count + _pointLights.Count + _spotLights.Count > 0);

    // Lights and materials are only available in Mode3D.
    void Require3D(string name)
    {
        if (_canvasMode != CanvasModes.Mode3D) throw new InvalidOperationException(name + "() is only supported in Mode3D. Call CanvasMode(CanvasModes.Mode3D) first.");
    }

    /// <summary>
    /// Базовое освещение — ambient серого (128,128,128) и directional (128,128,128),
    /// светящее вдоль направления взгляда.
    /// </summary>
    public void Lights()
    {
        // Two lights of 128 each. A face turned fully toward the directional light gets 128/255 ×
        // 1.73 ≈ 0.868 of its fill, 221 for a channel of 255. A face turned away keeps only the
        // ambient 0.502, which is 128.
        Require3D(nameof(Lights));
        AmbientLight(128);
        DirectionalLight(128, 128, 128, 0, 0, -1);
    }

    /// <summary>
    /// Clears all lights and sets the base falloff.
    /// </summary>
    public void NoLights()
    {
        // NoLights also resets the falloff. The per-callback clearing of lights leaves the falloff
        // alone.
        ClearLights();
        _falloff = (1, 0, 0);
    }

    void ClearLights()
    {
        _ambientLights.Clear();
        _directionalLights.Clear();
        _pointLights.Clear();
        _spotLights.Clear();
    }

    /// <summary>
    /// Ambient light of a grey colour.
    /// </summary>
    public void AmbientLight(double gray) => AmbientLight(gray, gray, gray);

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void AmbientLight(double r, double g, double b)
    {
        Require3D(nameof(AmbientLight));
        // Ambient lights add up, and the sum may exceed 1; the final channel is clamped when
        // converted to a byte.
        _ambientLights.Add((r / 255, g / 255, b / 255));
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void DirectionalLight(double r, double g, double b, double x, double y, double z)
    {
        Require3D(nameof(DirectionalLight));
        
        // the direction is stored normalized
        double len = Math.Sqrt(x * x + y * y + z * z);
        // A zero direction adds no light instead of dividing by zero.
        if (len == 0) return;
        _directionalLights.Add((r / 255, g / 255, b / 255, x / len, y / len, z / len));
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void PointLight(double r, double g, double b, double x, double y, double z)
    {
        Require3D(nameof(PointLight));
        // Point lights beyond five are ignored without an error.
        if (_pointLights.Count < 5) _pointLights.Add((r / 255, g / 255, b / 255, x, y, z));
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void SpotLight(double r, double g, double b, double x, double y, double z, double nx, double ny, double nz,
        double angle = Math.PI / 3, double concentration = 100)
    {
        Require3D(nameof(SpotLight));
        double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (_spotLights.Count >= 4 || len == 0) return;
        
        // Concentration is raised to at least 1. With the default angle π/3, a point 30° off the
        // axis gets 0.866^100 ≈ 6e-7, so the default beam is narrow in practice.
        _spotLights.Add(new SpotLightSource(r / 255, g / 255, b / 255, x, y, z,
            nx / len, ny / len, nz / len, Math.Cos(angle), Math.Max(concentration, 1)));
    }

    /// <summary>
    /// Sets the attenuation of the point/spot lights:
    /// 1 / (constant + d·linear + d²·quadratic) with d in pixels.
    /// </summary>
    public void LightFalloff(double constant, double linear, double quadratic)
    {
        Require3D(nameof(LightFalloff));
        // Negative terms become 0, and an all-zero falloff becomes (1, 0, 0), so the divisor is
        // never 0. Example: (1, 0.01, 0) halves a light 100 px away.
        constant = Math.Max(constant, 0);
        linear = Math.Max(linear, 0);
        quadratic = Math.Max(quadratic, 0);
        if (constant == 0 && linear == 0 && quadratic == 0) constant = 1;
        _falloff = (constant, linear, quadratic);
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public void NormalMaterial()
    {
        Require3D(nameof(NormalMaterial));
        _normalMaterial = true;
        _fill = Brushes.White;
        NoStroke();
    }

    static (double X, double Y, double Z) Cross((double X, double Y, double Z) u, (double X, double Y, double Z) w)
        => (u.Y * w.Z - u.Z * w.Y, u.Z * w.X - u.X * w.Z, u.X * w.Y - u.Y * w.X);

    // Colour of the fill lit at point p with surface normal n: the ambient light plus
    // 0.73 × the diffuse part of the directional, point and spot lights.
    // With the normal material the normal itself is the colour. -1 when there is nothing to shade.
    double Shade((double X, double Y, double Z) n, (double X, double Y, double Z) p, Brush baseFill = null)
    {
        // Brushes other than SolidColorBrush, and fully transparent fills, are not shaded.
        if (!IsShaded || (baseFill ?? _fill) is not SolidColorBrush fill || fill.Color.A == 0) return -1;

        double len = Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
        if (len == 0) return -1;
        n = (n.X / len, n.Y / len, n.Z / len);

        // Each normal component (−1..1) is clamped to 0..1, so negative components show as 0. A
        // normal (0, 0, 1) is pure blue and (0, 0, −1) is black.
        if (_normalMaterial)
            return ColorUtil.ToUInt32(Color.FromArgb(255, UnitToByte(n.X), UnitToByte(n.Y), UnitToByte(n.Z)));

        double dr = 0, dg = 0, db = 0;

        // The ambient part doesn't depend on the surface, so it's summed directly.
        double ar = 0, ag = 0, ab = 0;
        foreach (var l in _ambientLights) { ar += l.R; ag += l.G; ab += l.B; }

        // _view maps directions as if they were points, so the image of the origin is subtracted
        // to keep only the rotation.
        var o = _view.Apply(0, 0, 0);

        // A light direction carried through the view matrix.
        (double X, double Y, double Z) ViewDirection(double x, double y, double z)
        {
            var d = _view.Apply(x, y, z);
            return (d.X - o.X, d.Y - o.Y, d.Z - o.Z);
        }

        // towardSurface points from the light to the surface, so a surface facing the light gives
        // a negative dot product. Sides lit from behind get 0.
        double Facing((double X, double Y, double Z) towardSurface) =>
            Math.Max(0, -(towardSurface.X * n.X + towardSurface.Y * n.Y + towardSurface.Z * n.Z));

        void Add(double r, double g, double b, double amount) { dr += r * amount; dg += g * amount; db += b * amount; }

        // Unit vector from the light to the surface point and the falloff over that distance.
        (double X, double Y, double Z) TowardSurface(double x, double y, double z, out double attenuation)
        {
            var source = _view.Apply(x, y, z);
            var diff = (X: p.X - source.X, Y: p.Y - source.Y, Z: p.Z - source.Z);
            double distance = Math.Sqrt(diff.X * diff.X + diff.Y * diff.Y + diff.Z * diff.Z);
            // With the default (1, 0, 0) this is 1 at any distance.
            attenuation = 1 / (_falloff.Constant + distance * _falloff.Linear + distance * distance * _falloff.Quadratic);
            return Normalized(diff);
        }

        foreach (var l in _directionalLights)
            Add(l.R, l.G, l.B, Facing(Normalized(ViewDirection(l.DirX, l.DirY, l.DirZ))));

        foreach (var l in _pointLights)
        {
            var toward = TowardSurface(l.X, l.Y, l.Z, out double attenuation);
            Add(l.R, l.G, l.B, attenuation * Facing(toward));
        }

        foreach (var l in _spotLights)
        {
            var toward = TowardSurface(l.X, l.Y, l.Z, out double attenuation);
            var dir = Normalized(ViewDirection(l.DirX, l.DirY, l.DirZ));
            double cos = toward.X * dir.X + toward.Y * dir.Y + toward.Z * dir.Z;
            // Outside the cone the light adds nothing. Inside it falls off as cos^Concentration.
            double spot = cos < l.CosAngle ? 0 : Math.Pow(cos, l.Concentration);
            Add(l.R, l.G, l.B, attenuation * spot * Facing(toward));
        }

        var c = fill.Color;
        // Alpha is kept from the fill. Each channel is fill × (ambient + 0.73 × diffuse), clamped
        // to 0..255.
        return ColorUtil.ToUInt32(Color.FromArgb(
            c.A, UnitToByte(c.R / 255.0 * (ar + 0.73 * dr)), UnitToByte(c.G / 255.0 * (ag + 0.73 * dg)), UnitToByte(c.B / 255.0 * (ab + 0.73 * db))));
    }

    /// <summary>
    /// Values outside 0..1 are clamped first. Example: 0.5 gives 127.5, which rounds to even, 128.
    /// </summary>
    internal static byte UnitToByte(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);

    internal static (double X, double Y, double Z) Normalized((double X, double Y, double Z) v)
    {
        double len = Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);
        // A zero vector stays zero instead of becoming NaN.
        return len == 0 ? (0, 0, 0) : (v.X / len, v.Y / len, v.Z / len);
    }

    /// <summary>
    /// Этот метод предназначен для вспомогательной библиотеки.
    /// </summary>
    public CanvasElement Sphere(double radius = 50, int detailX = 24, int detailY = 16)
        => Ellipsoid(radius, radius, radius, detailX, detailY);

    /// <summary>
    /// Рисует эллипсоид с центром в начале координат. Разбивка — detailX и detailY.
    /// </summary>
    public CanvasElement Ellipsoid(double radiusX = 50, double radiusY = double.NaN, double radiusZ = double.NaN, int detailX = 24, int detailY = 16)
    {
        if (double.IsNaN(radiusY)) radiusY = radiusX;
        if (double.IsNaN(radiusZ)) radiusZ = radiusX;

        // theta in [-PI/2, PI/2] by rows, phi in [0, 2PI] by columns, each point on the
        // unit sphere scaled by the semi-axes.
        detailX = Math.Max(detailX, 3);
        detailY = Math.Max(detailY, 2);

        var verts = new List<(double X, double Y, double Z)>();
        // The rows at θ = ±π/2 each collapse to one point. Triangles with two vertices on a pole
        // are dropped by IsOutward, and the first and last column repeat the seam. At 24 × 16 this
        // gives 425 vertices and 768 triangles, of which 48 at the poles are dropped.
        for (int t1 = 0; t1 <= detailY; t1++)
        {
            double th = Math.PI * t1 / detailY - Math.PI / 2;
            double cth = Math.Cos(th), sth = Math.Sin(th);

            for (int t2 = 0; t2 <= detailX; t2++)
            {
                double ph = 2 * Math.PI * t2 / detailX;

                verts.Add((radiusX * cth * Math.Sin(ph), radiusY * sth, radiusZ * cth * Math.Cos(ph)));
            }
        }

        var faces = new List<int[]>();
        for (int r = 0; r < detailY; r++) AddGridRow(faces, r * (detailX + 1), (r + 1) * (detailX + 1), detailX);

        // Edges are drawn only when both subdivisions are 24 or less.
        return DrawMesh(verts.ToArray(), faces, true, true, edges: !(detailX > 24 || detailY > 24));
    }

    // ---- push()/pop() ----

    /// <summary>
    /// Сохраняет текущее состояние: преобразование координат, цвета и размеры. В паре с pop.
    /// </summary>
    public void Push() => _states.Push(new DrawingState(_matrix, _fill, _stroke, _strokeWeight, _strokeCap, _ellipseMode, _rectMode,
        _textSize, _fontFamily, _textColor, _normalMaterial, _ambientLights.ToArray(), _directionalLights.ToArray(),
        _pointLights.ToArray(), _spotLights.ToArray(), _falloff, _bezierOrder, _splineTightness, _splineEnds));

    /// <summary>
    /// Восстанавливает состояние, сохранённое последним push'ем.
    /// </summary>
    public void Pop()
    {
        if (!_states.TryPop(out var s)) return;

        _matrix = s.Matrix;
        _fill = s.Fill;
        _stroke = s.Stroke;
        _strokeWeight = s.StrokeWeight;
        _strokeCap = s.StrokeCap;
        _ellipseMode = s.EllipseMode;
        _rectMode = s.RectMode;
        _textSize = s.TextSize;
        _fontFamily = s.FontFamily;
        _textColor = s.TextColor;
        _normalMaterial = s.NormalMaterial;
        // Push copied the lists into arrays, so lights added after Push don't leak into the
        // restored state.
        _ambientLights.Clear(); _ambientLights.AddRange(s.AmbientLights);
        _directionalLights.Clear(); _directionalLights.AddRange(s.DirectionalLights);
        _pointLights.Clear(); _pointLights.AddRange(s.PointLights);
        _spotLights.Clear(); _spotLights.AddRange(s.SpotLights);
        _falloff = s.Falloff;
        _bezierOrder = s.BezierOrder;
        _splineTightness = s.SplineTightness;
        _splineEnds = s.SplineEnds;
    }

    /// <summary>
    /// Modifier and lock keys, and keys being composed by the IME: they never fire KeyPressed.
    /// </summary>
    static bool IsModifierKey(Key k)
    {
        switch (k)
        {
            case InputKey.CapsLock:
            case InputKey.LWin:
            case InputKey.RWin:
            case InputKey.NumLock:
            case InputKey.Scroll:
            case InputKey.LeftShift:
            case InputKey.RightShift:
            case InputKey.LeftCtrl:
            case InputKey.RightCtrl:
            case InputKey.LeftAlt:
            case InputKey.RightAlt:
            // These arrive while a character is still being composed; the finished character comes
            // through TextInput.
            case InputKey.ImeProcessed:
            case InputKey.DeadCharProcessed:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Tab and the arrow/page navigation keys; the sketch marks them handled.
    /// </summary>
    static bool IsNavigationKey(Key k)
    {
        return k is InputKey.Tab or InputKey.PageUp or InputKey.PageDown or InputKey.End or InputKey.Home
            or InputKey.Left or InputKey.Up or InputKey.Right or InputKey.Down;
    }

    /// <summary>
    /// Keys that carry no text, so TextInput does not report them.
    /// </summary>
    static bool IsNonTextKey(Key k)
    {
        if (IsNavigationKey(k)) return true;

        switch (k)
        {
            case InputKey.Clear:
            case InputKey.Pause:
            case InputKey.Insert:
            case InputKey.Delete:
            case InputKey.Apps:
                return true;
        }

        // Relies on F1..F24 being consecutive in the Key enumeration.
        return k >= InputKey.F1   // function keys F1..F24
            && k <= InputKey.F24;
    }

    void Callback(Action action)
    {
        // CallbacksBlocked suppresses every callback, including Draw from mouse and key events.
        if (action is null || Sketch.ScriptDebug.CallbacksBlocked) return;

        // Each callback starts from a fresh matrix and no lights, so transforms and lights must be
        // set again inside every callback. Fill, stroke, falloff and the normal material persist
        // between callbacks.
        ResetMatrix();
        ClearLights();
        // The view starts from the reset matrix; OrbitControl inside the callback extends it.
        _view = _matrix;

        try
        {
            action();
        }
        catch (Sketch.ScriptStoppedException)
        {
            // The script was stopped while the callback was running: discard the
            // partial frame quietly instead of reporting an exception.
        }
        catch (Exception ex)
        {
            // A mouse or key event has no caller to take the exception, which would end the
            // program that shows the window. As on a timer tick, it is written into the
            // window's console and the timer stops.
            PrintLn(ExceptionHandler != null ? ExceptionHandler(ex) : $"{ex.Message} (in method '{ex.TargetSite}')");
            _timer.Stop(false);
        }
    }

    /// <summary>
    /// Выводит строку в консоль окна с автоподстановкой значений аргументов вместо {}.
    /// </summary>
    public void PrintLn(object text, params object[] args)
    {
        // If the window has been closed, silently ignore the output.
        if (_window is null) return;

        // Invoke waits until the text has been appended, whichever thread calls.
        _window.Dispatcher.Invoke(new Action(() =>
        {
            // The window can close between the check above and the Dispatcher delivering the
            // call: that must not crash the caller.
            try
            {
                if (_window is null) return;

                string str = null;

                // Even with no args the text goes through Format, so its braces are placeholders.
                // "{0}" with no args throws and takes the fallback.
                try { str = string.Format(text.ToString(), args) + "\n"; }
                catch
                {
                    // Literal text with a mismatched placeholder ("{name}", a
                    // stray brace) is output as it is instead of dropping the
                    // message.
                    str = text.ToString() + "\n";
                }

                // The appended newline counts: two lines of text give 3.
                int lineCount = str.Count(c => c == '\n') + 1;

                _window.OutputConsole.Text += str;

                // The console grows only from a collapsed state (under 12 px), to 12 px per line.
                // Once open, its height is left alone.
                if (_window.GridOutputConsole.Height.Value < 12) _window.GridOutputConsole.Height = new GridLength(lineCount * 12);

                _window.OutputConsole.ScrollToEnd();
            }
            catch {}
        }));
    }
}
