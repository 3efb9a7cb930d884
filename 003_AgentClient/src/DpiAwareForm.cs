using System.Drawing;
using System.Windows.Forms;

namespace Agent.Client;

/// <summary>
/// Base of the client's forms: layouts are written for 96 DPI and scale with the screen's DPI.
/// </summary>
public class DpiAwareForm : Form
{
    public DpiAwareForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
    }

    /// <summary>Sizes are in points, so the font follows the DPI the form is scaled for.</summary>
    protected Font CreateScaledFont(string family, float size, FontStyle style) =>
        new Font(family, size, style, GraphicsUnit.Point);
}
