using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FirmwareUpdater.Controls
{
    /// <summary>
    /// One numbered step of the instruction page: the number, the descriptions and pictures of its steps,
    /// and a vertical bar down to the next step.
    /// </summary>
    public partial class InstructionItemLayout : UserControl
    {
        public InstructionItemLayout(int number, List<InstructionStep> steps)
        {
            InitializeComponent();

            NumberLabel.Text = number.ToString();
            foreach (InstructionStep step in steps)
            {
                StepsLayout.Children.Add(new TextBlock { Text = step.Description, TextWrapping = TextWrapping.Wrap });

                // Large pictures shrink to the page's width; small ones keep their size.
                var image = new Image
                {
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    StretchDirection = StretchDirection.DownOnly
                };
                StepsLayout.Children.Add(image);
                ImageLoader.Load(image, step.ImageUrl);
            }
        }

        /// <summary>
        /// Hides the bar after the last step.
        /// </summary>
        public void setVerticalBarVisibility(Visibility visibility)
        {
            VerticalBar.Visibility = visibility;
        }
    }
}
