/*
 * Adds a nullable bool GlowVisibility to a ProgressBar and uses it to show or hide a named element
 * inside the applied template. It looks for "PART_GlowRect" first and falls back to "Animation".
 * Only true makes the element visible; false and null both hide it. The property has no change
 * callback, so a later change only takes effect the next time the template is applied.
 */
using System.Windows;
using System.Windows.Controls;

namespace SectorRotationApp.Controls
{
    class CustomProgress : ProgressBar
    {
        /// <summary>
        /// No metadata is given, so the default is null, which hides the element.
        /// </summary>
        public static readonly DependencyProperty GlowVisibilityProperty = DependencyProperty.Register("GlowVisibility", typeof(bool?), typeof(CustomProgress));

        public bool? GlowVisibility
        {
            get { return this.GetValue(GlowVisibilityProperty) as bool?; }
            set { this.SetValue(GlowVisibilityProperty, value); }
        }

        #region Overrides

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // This runs after base.OnApplyTemplate so the template's named parts can be found.
            SetGlowVisibility(this.GlowVisibility);
        }

        #endregion Overrides

        #region Private methods

        private void SetGlowVisibility(bool? ShowGlow)
        {
            if (this.Template != null)
            {
                var element = this.Template.FindName("PART_GlowRect", this) as FrameworkElement;
                if (element != null)
                {
                    // Hidden still reserves the element's layout space, unlike Collapsed.
                    if (ShowGlow == true)
                        element.Visibility = Visibility.Visible;
                    else
                        element.Visibility = Visibility.Hidden;
                }
                else
                {
                    element = this.Template.FindName("Animation", this) as FrameworkElement;
                    if (element != null)
                    {
                        if (ShowGlow == true)
                            element.Visibility = Visibility.Visible;
                        else
                            element.Visibility = Visibility.Hidden;
                    }
                }
            }
        }

        #endregion Private methods
    }
}
