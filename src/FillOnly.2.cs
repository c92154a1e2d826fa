using System.Windows;
using System.Windows.Controls;

namespace IxdeTor
{
    // A layer that STRETCHES over its parent without driving its size.
    public class FillOnly : Decorator
    {
        /// <summary>
        /// Reporting zero desired size leaves the parent's other content to decide the size.
        /// </summary>
        protected override Size MeasureOverride(Size constraint) { Child?.Measure(constraint); return new Size(); }
        protected override Size ArrangeOverride(Size arrangeSize) { Child?.Arrange(new Rect(arrangeSize)); return arrangeSize; }
    }

}
