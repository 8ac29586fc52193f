using System;
using System.Windows;
using BelleVia.Sketch;
using static BelleVia.Sketch.CanvasStatic;

/// <summary>
/// A small sketch (Windows only): 2D shapes and text, and a lit box that the mouse turns
/// (left button), moves (right button) and zooms (wheel), redrawn in the Draw loop.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        var app = new Application();

        // The first call opens the canvas window.
        Width = 640;
        Height = 480;
        PrintLn("Drag the box with the left or right mouse button, zoom with the wheel.");

        Draw = () =>
        {
            Background(235);

            CanvasMode(CanvasModes.Mode2D);
            StrokeWeight(2);
            Fill("Orange");
            Ellipse(70, 80, 80);
            Fill(80, 160, 220);
            RectMode(RectModes.Corner);
            Rect(130, 50, 90, 60);
            Fill(120, 200, 120);
            Triangle(30, 220, 110, 150, 190, 220);
            StrokeWeight(4);
            Line(20, 250, 220, 250);
            TextSize(18);
            TextColor("DarkSlateBlue");
            Text($"Frame {FrameCount()}, {Millis() / 1000} s", 20, 270);

            CanvasMode(CanvasModes.Mode3D);
            Translate(120, 0, 0);
            OrbitControl();
            Lights();
            Fill(220, 90, 80);
            StrokeWeight(1);
            RotateY(Millis() / 2000.0);
            RotateX(0.4);
            Box(140);
        };

        app.Run();
    }
}
