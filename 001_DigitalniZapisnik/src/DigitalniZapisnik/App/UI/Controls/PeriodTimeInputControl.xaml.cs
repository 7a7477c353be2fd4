/*
 * Edits a period number and a clock time in minutes and seconds. The total seconds live in the
 * Seconds dependency property, and the text lives in two text boxes. Clicking the period label
 * cycles it from 1 up to 5, shown as P, and back to 1. The text boxes accept single digits only,
 * and typing moves focus from minutes to seconds and then to NextFocusElement. The _internalUpdate
 * flag keeps text writes and Seconds writes from echoing into each other, and outside values are
 * not pushed into the boxes while the user is typing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace DigitalniZapisnik.App.UI.Controls
{
    public partial class PeriodTimeInputControl : UserControl
    {
        /// <summary>
        /// Defaults to 1 and binds two-way by default, so clicks are written back through the
        /// binding. Every change refreshes the label text.
        /// </summary>
        public static readonly DependencyProperty PeriodProperty =
            DependencyProperty.Register(
                nameof(Period),
                typeof(int),
                typeof(PeriodTimeInputControl),
                new FrameworkPropertyMetadata(
                    1,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((PeriodTimeInputControl)d).UpdatePeriodText()));

        /// <summary>
        /// Holds the total in seconds, for example 125 for 2:05. Changes coming from bindings reach
        /// the text boxes through OnSecondsChanged.
        /// </summary>
        public static readonly DependencyProperty SecondsProperty =
            DependencyProperty.Register(
                nameof(Seconds),
                typeof(int),
                typeof(PeriodTimeInputControl),
                new FrameworkPropertyMetadata(
                    0,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((PeriodTimeInputControl)d).OnSecondsChanged((int)e.NewValue)));

        /// <summary>
        /// The element that receives keyboard focus once two seconds digits are present; null
        /// leaves focus in the seconds box.
        /// </summary>
        public static readonly DependencyProperty NextFocusElementProperty =
            DependencyProperty.Register(
                nameof(NextFocusElement),
                typeof(IInputElement),
                typeof(PeriodTimeInputControl),
                new PropertyMetadata(null));

        /// <summary>
        /// The highest period value, displayed as P rather than as a number.
        /// </summary>
        private const int MaxPeriod = 5;

        /// <summary>
        /// Tracks whether a digit has already been typed into minutes since that box last got
        /// focus, because only the first digit triggers the jump to seconds.
        /// </summary>
        private bool _minutesJustEdited = false;
        /// <summary>
        /// Set while the control writes text or Seconds itself, so that OnSecondsChanged ignores
        /// the callback this causes.
        /// </summary>
        private bool _internalUpdate = false;

        public PeriodTimeInputControl()
        {
            InitializeComponent();
            UpdatePeriodText();
            ApplySecondsToText(Seconds);
        }

        public int Period
        {
            get => (int)GetValue(PeriodProperty);
            set => SetValue(PeriodProperty, value);
        }

        public int Seconds
        {
            get => (int)GetValue(SecondsProperty);
            set => SetValue(SecondsProperty, value);
        }

        public IInputElement? NextFocusElement
        {
            get => (IInputElement?)GetValue(NextFocusElementProperty);
            set => SetValue(NextFocusElementProperty, value);
        }

        /// <summary>
        /// Sets both values and refreshes the text even when the boxes have focus. Negative seconds
        /// become 0 and an out-of-range period becomes 1, so SetValues(7, -3) gives period 1 and
        /// 0:00.
        /// </summary>
        public void SetValues(int period, int seconds)
        {
            Period = ClampPeriod(period);
            Seconds = Math.Max(0, seconds);

            UpdatePeriodText();
            ApplySecondsToText(Seconds);
        }

        public (int Period, int Seconds) GetValues()
        {
            // Reads the typed text rather than the property, so unfinished edits still in the
            // boxes are normalized and committed before returning.
            var sec = ReadAndNormalizeFromTextAndUpdateDp();
            return (Period, sec);
        }

        public void FocusMinutes()
        {
            TxtMinutes.Focus();
            TxtMinutes.SelectAll();
            _minutesJustEdited = false;
        }

        private void Period_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Period = ClampPeriod(Period + 1);
            UpdatePeriodText();
            e.Handled = true;
        }

        /// <summary>
        /// Values below 1 and above 5 both map to 1, which is what makes a click on period 5 wrap
        /// around to 1.
        /// </summary>
        private int ClampPeriod(int p) => p < 1 ? 1 : p > MaxPeriod ? 1 : p;

        private void UpdatePeriodText()
        {
            PeriodText.Text = Period == MaxPeriod ? "P" : Period.ToString();
        }

        private void OnSecondsChanged(int newSeconds)
        {
            if (_internalUpdate)
                return;

            // While either box has keyboard focus, outside changes are not written over the user's
            // typing.
            if (TxtMinutes.IsKeyboardFocusWithin || TxtSeconds.IsKeyboardFocusWithin)
                return;

            ApplySecondsToText(newSeconds);
        }

        private void ApplySecondsToText(int totalSeconds)
        {
            _internalUpdate = true;
            try
            {
                totalSeconds = Math.Max(0, totalSeconds);

                // Splits the total, so 125 gives 2 minutes and seconds shown as 05. Minutes are
                // not limited to 59 or to two digits.
                var m = totalSeconds / 60;
                var s = totalSeconds % 60;

                TxtMinutes.Text = m.ToString();
                TxtSeconds.Text = s.ToString("00");
            }
            finally
            {
                _internalUpdate = false;
            }
        }

        private int ReadAndNormalizeFromTextAndUpdateDp()
        {
            // Empty or unparseable text yields 0, because TryParse sets the out value to 0 on
            // failure.
            _ = int.TryParse(TxtMinutes.Text, out var m);
            _ = int.TryParse(TxtSeconds.Text, out var s);

            if (m < 0) m = 0;
            if (s < 0) s = 0;

            // Overflowing seconds carry into minutes, so 1 and 75 become 2:15 with a total of 135.
            if (s >= 60)
            {
                m += s / 60;
                s = s % 60;
            }

            // A negative product, which arises only when a very large minute count overflows int,
            // is clamped to 0.
            var total = m * 60 + s;
            if (total < 0) total = 0;

            // The normalized text and Seconds are written under the flag, so the change callback
            // does not reformat the boxes a second time.
            _internalUpdate = true;
            try
            {
                TxtMinutes.Text = m.ToString();
                TxtSeconds.Text = s.ToString("00");
                Seconds = total;
            }
            finally
            {
                _internalUpdate = false;
            }

            return total;
        }

        private void TxtMinutes_GotFocus(object sender, RoutedEventArgs e)
        {
            _minutesJustEdited = false;
            TxtMinutes.SelectAll();
        }

        private void TxtSeconds_GotFocus(object sender, RoutedEventArgs e)
        {
            TxtSeconds.SelectAll();
        }

        /// <summary>
        /// When the box is not focused, the mouse press is consumed so that caret placement does
        /// not undo SelectAll. Clicks in an already focused box behave normally.
        /// </summary>
        private void TxtMinutes_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!TxtMinutes.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                TxtMinutes.Focus();
                TxtMinutes.SelectAll();
            }
        }

        private void TxtSeconds_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!TxtSeconds.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                TxtSeconds.Focus();
                TxtSeconds.SelectAll();
            }
        }

        private void TxtMinutes_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects anything other than a single digit, such as letters, signs or
            // multi-character compositions.
            if (string.IsNullOrEmpty(e.Text) || e.Text.Length != 1 || !char.IsDigit(e.Text[0]))
            {
                e.Handled = true;
                return;
            }

            // Only the first digit after minutes gets focus schedules the move to seconds. Posting
            // at Input priority lets that digit be inserted into minutes before focus leaves.
            if (_minutesJustEdited == false)
            {
                _minutesJustEdited = true;
                Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        TxtSeconds.Focus();
                        TxtSeconds.SelectAll();
                    }),
                    DispatcherPriority.Input);
            }
        }

        private void TxtSeconds_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text) || e.Text.Length != 1 || !char.IsDigit(e.Text[0]))
            {
                e.Handled = true;
                return;
            }

            // The check is deferred so it sees the text after this digit is inserted. Because
            // focus selects the whole text, typing two digits in a row gives length 2 and moves
            // focus on.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (TxtSeconds.Text.Length == 2)
                    {
                        if (NextFocusElement is not null)
                            Keyboard.Focus(NextFocusElement);
                    }
                }),
                DispatcherPriority.Input);
        }
    }
}
