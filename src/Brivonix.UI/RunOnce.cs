/*
 * Keeps the app to a single running instance and draws faded placeholder hints over empty input
 * controls. RunOnce takes a named mutex when it is constructed and ends the process if it cannot
 * get it, while IsAcquired lets other code ask whether a mutex of that name exists. For hints,
 * setting the attached TextHint.Text on a control hooks its Loaded, LostFocus and GotFocus events.
 * AddHint then puts a TextHintAdorner in the control's adorner layer while the control is empty,
 * and RemoveHint takes such adorners off when focus arrives.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using Brivonix.Delivery;
using Brivonix.UI.Localisation;
using Brivonix.Utils;

namespace Brivonix.UI
{
    public class RunOnce : IDisposable
    {
        public RunOnce(Window owner)
        {
            // Waits up to five seconds for the named mutex, and a null result is treated as
            // another instance already running.
            mutex_ = SimpleMutex.Acquire(gsMutexName_, TimeSpan.FromSeconds(5));
            if (mutex_ == null) {
                Log.Add("Another GameSessions app is already running");
            MessageBox.Show(owner,
                    strings.Error_AppAlreadyRunning,
                    strings.ErrorTitle,
                    MessageBoxButton.OK,
                    MessageBoxImage.Hand);
                // Exits with code 0 once the user closes the message, so the constructor only
                // returns when the mutex was obtained.
                System.Environment.Exit(0);
            }
        }

        public void Dispose()
        {
            mutex_.Dispose();
        }
        
        /// <summary>
        /// Tries to open a mutex of this name and closes the handle at once. Only the not-found
        /// exception becomes false, so other exceptions, such as access denial, propagate to the
        /// caller.
        /// </summary>
        public static bool IsAcquired()
        {
            try
            {
                using (Mutex mx = Mutex.OpenExisting(gsMutexName_))
                    return true;
            }
            catch (WaitHandleCannotBeOpenedException ex)
            {
                return false;
            }
        }

        /// <summary>
        /// The same name is used both to acquire the instance mutex and to probe it in IsAcquired.
        /// </summary>
        private static readonly string gsMutexName_ = "GameSessionsRunOnceInstance";
        SimpleMutex mutex_;        
    }


    /// <summary>
    /// Draws one child sized to the adorned control: a styled TextBlock for a non-empty string
    /// hint, or a ContentPresenter for any other hint object.
    /// </summary>
    public class TextHintAdorner : System.Windows.Documents.Adorner
    {
        private readonly FrameworkElement presenter_;

        public TextHintAdorner(UIElement uiEle, object hint) : base(uiEle)
        {
            // With hit testing turned off, mouse input passes through the hint to the control
            // underneath.
            IsHitTestVisible = false;
            var control       = uiEle as Control;
            var strHint        = hint as string;
            // Empty strings and non-string hints go through a ContentPresenter. Only non-empty
            // text copies the control's font and colour.
            if (String.IsNullOrEmpty(strHint))
            {
                presenter_ = new ContentPresenter { Content = hint };
            }
            else
            {
                presenter_ = new TextBlock
                {
                    Text       = strHint,
                    Foreground = control.Foreground,
                    FontFamily = control.FontFamily,
                    FontSize   = control.FontSize,
                    FontStretch = control.FontStretch,
                    FontStyle   = control.FontStyle,
                    FontWeight  = control.FontWeight,
                    Padding     = new Thickness(5, 0, 0, 0),
                };
            }
            presenter_.VerticalAlignment   = control.VerticalAlignment;
            presenter_.HorizontalAlignment = control.HorizontalAlignment;
            presenter_.Opacity             = 0.5;
            // Adding margin and padding places the hint where the control's own content starts.
            // With Margin.Left 2 and Padding.Left 3 the hint sits 5 in, and a TextBlock hint adds
            // its own 5 of left padding.
            presenter_.Margin = new Thickness(
                control.Margin.Left + control.Padding.Left,
                control.Margin.Top + control.Padding.Top,
                control.Margin.Right + control.Padding.Right,
                control.Margin.Bottom + control.Padding.Bottom);
        }

        /// <summary>
        /// There is exactly one visual child, the presenter, and GetVisualChild returns it for any
        /// index.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return 1; }
        }

        protected override System.Windows.Media.Visual GetVisualChild(int index)
        {
            return presenter_;
        }

        protected override Size MeasureOverride(System.Windows.Size constraint)
        {
            // Measures against the adorned control's rendered size and reports that same size
            // whatever constraint is passed, so the hint layer covers the whole control.
            presenter_.Measure(AdornedElement.RenderSize);
            base.MeasureOverride(constraint);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Arranges the presenter over the full final rectangle, where its alignments and
            // margin then position it.
            presenter_.Arrange(new Rect(finalSize));
            base.ArrangeOverride(finalSize);
            return finalSize;
        }
    }

    public static class TextHint
    {
        /// <summary>
        /// Registers an attached property named Text on TextHint, so XAML sets it as TextHint.Text.
        /// It accepts any object, and every change calls OnTextChanged.
        /// </summary>
        public static readonly DependencyProperty TextHintProperty =
            DependencyProperty.RegisterAttached(
            "Text",
            typeof(object),
            typeof(TextHint),
            new FrameworkPropertyMetadata(null, OnTextChanged));

        /// <summary>
        /// Hooks the handlers when the attached value changes, unhooking them first so a control
        /// changed more than once has each handler once.
        /// </summary>
        static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (Control)d;
            control.Loaded     -= AddHint;
            control.LostFocus -= AddHint;
            control.GotFocus   -= RemoveHint;
            control.Loaded     += AddHint;
            control.LostFocus += AddHint;
            control.GotFocus   += RemoveHint;
        }

        public static void AddHint(object sender, RoutedEventArgs e)
        {
            Control control = sender as Control;
            // Adds a hint only while the control is empty, using the adorner layer found among the
            // control's ancestors.
            if (!HasContent(sender as FrameworkElement) )
                System.Windows.Documents.AdornerLayer.GetAdornerLayer(control).Add(new TextHintAdorner(control, GetText(control)));
        }

        public static void RemoveHint(object sender, RoutedEventArgs e)
        {
            Control control = sender as Control;
            var adornerLayer = System.Windows.Documents.AdornerLayer.GetAdornerLayer(control);
            var uiEle        = sender as UIElement;
            // GetAdorners returns null when the element has no adorners, hence the early return.
            var hints        = adornerLayer.GetAdorners(uiEle);
            if (hints == null)
                return;
            // Removes every hint adorner, so none is left over the typed text.
            foreach (var h in hints)
                if (h is TextHintAdorner) {
                    adornerLayer.Remove(h);
                }
        }
        
        /// <summary>
        /// TextBox and TextBlock are read through their Text property and PasswordBox through its
        /// Password. Any other control counts as empty, so its hint shows whenever it loads or
        /// loses focus.
        /// </summary>
        static bool HasContent(FrameworkElement c)
        {
            DependencyProperty prop = null;
            if (c is TextBox)
                prop = TextBox.TextProperty;
            else if ( c is TextBlock )
                prop = TextBlock.TextProperty;
            else if ( c is PasswordBox )
                return !String.IsNullOrEmpty((c as PasswordBox).Password);
            else
                return false;
            var value = c.GetValue(prop);
            if (value == null)
                return false;
            // A non-string value counts as empty, just like an empty string.
            if (!String.IsNullOrEmpty(value as string))
                return true;
            return false;
        }

        /// <summary>
        /// GetText and SetText are the static accessor pair through which XAML and code read and
        /// write the attached value.
        /// </summary>
        public static Object GetText(Control control)
        {
            return control.GetValue(TextHintProperty);
        }
        
        public static void SetText(Control control, Object value)
        {
            control.SetValue(TextHintProperty, value);
        }

    }
}
