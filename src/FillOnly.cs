/*
 * Measures the child against the whole offered size but reports zero, then arranges the child over
 * the full final rectangle.
 */
using System.Windows;
using System.Windows.Controls;

namespace IxdeTor
{
    /// <summary>
    /// Takes all the space it is given, but asks for none of it, so its
    /// content never makes the page around it grow.
    /// </summary>
    public class FillOnly : Decorator
    {
        protected override Size MeasureOverride(Size constraint)
        {
            // The child still has to be measured before it is arranged, even though its desired
            // size is thrown away.
            Child?.Measure(constraint);
            return new Size(0, 0);
        }
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            Child?.Arrange(new Rect(arrangeSize));
            return arrangeSize;
        }
    }
}
