/*
 * Scrolls one line of text from right to left across the control. SetMarqueeText replaces the text
 * and collapses the control when the text is blank. MoveMarquee, called on each tick by the owner,
 * animates a translate transform 70 units left over one second. Once the text has passed the left
 * edge plus a 100-unit gap, it jumps back to the right edge.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace slideshow.windows;

public partial class MarqueeLabel
{
    /// <summary>
    /// Target X of the transform; NaN means the text has not been placed yet.
    /// </summary>
    private double _pos = double.NaN;
    
    public MarqueeLabel()
    {
        InitializeComponent();
    }

    public void SetMarqueeText(string text)
    {
        // Identical text returns at once, so periodic refreshes do not restart the scroll.
        if (label.Text == text) return;

        if (string.IsNullOrWhiteSpace(text))
        {
            Visibility = Visibility.Collapsed;
        }
        else
        {
            Visibility = Visibility.Visible;
            // NaN marks a restart: the next move places the text at the right edge.
            _pos = double.NaN;
        }
            
        label.Text = text;
    }
        
    public void MoveMarquee()
    {
        if (Visibility != Visibility.Visible) return;
            
        if (double.IsNaN(_pos))
        {
            _pos = layout.ActualWidth;
            myTransform.X = _pos;
        }
            
        _pos -= 70;
            
            
        var duration = new Duration(TimeSpan.FromMilliseconds(1000));
        // With a layout width of 800 and a label width of 300, the reset happens once _pos is -400
        // or less; the 1 ms animation makes the jump back look instant.
        if (_pos <= -label.ActualWidth - 100) // wait a bit at the end of marquee
        {
            _pos = layout.ActualWidth;
            duration = new Duration(TimeSpan.FromMilliseconds(1));
        }
            
        var anim = new DoubleAnimation(_pos, duration);
        myTransform.BeginAnimation(TranslateTransform.XProperty, anim);
    }
}
