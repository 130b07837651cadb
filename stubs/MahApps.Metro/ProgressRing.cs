/*
 * Stand-in for the MahApps.Metro package, which the package registry does not serve. It holds only
 * the ProgressRing that StartPage.xaml uses (mah:ProgressRing with IsActive): a plain indeterminate
 * progress bar, shown while IsActive is true and hidden otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class ProgressRing : ContentControl
    {
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(ProgressRing),
            new PropertyMetadata(true, (d, e) => ((ProgressRing)d).UpdateVisibility()));

        public ProgressRing()
        {
            Content = new ProgressBar { IsIndeterminate = true, Width = 60, Height = 8 };
            UpdateVisibility();
        }

        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        private void UpdateVisibility()
        {
            Visibility = IsActive ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
