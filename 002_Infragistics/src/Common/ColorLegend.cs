/*
 * Draws a vertical or horizontal colour bar whose colours come from a Scale's GetColor, with value
 * labels placed at the scale's positions for evenly spaced values. The legend registers itself
 * with its current
 * Scale and listens to that scale's PropertyChanged. It also redraws when its drawing canvas is
 * resized, when Orientation, LabelPosition or LabelMargin changes, or when the scale calls
 * ScaleChanged. All drawing goes into one Canvas created in the
 * constructor, which is handed to the template's ContentPresenter once the template is applied.
 * Focus and mouse events switch the template's visual states.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Common.Util;

namespace Infragistics.Common
{
    /// <summary>
    /// These state names must match the states the control template declares, or the GoToState
    /// calls below find nothing to switch to.
    /// </summary>
    [TemplateVisualState(Name = NormalStateName, GroupName = "CommonStates")]
    [TemplateVisualState(Name = MouseOverStateName, GroupName = "CommonStates")]
    [TemplateVisualState(Name = FocusedStateName, GroupName = "FocusStates")]
    [TemplateVisualState(Name = UnfocusedStateName, GroupName = "FocusStates")]
    public class ColorLegend : Control, INotifyPropertyChanged, IScaleable
    {
		#region Constants
        private const string NormalStateName = "Normal";
        private const string MouseOverStateName = "MouseOver";
        private const string FocusedStateName = "Focused";
        private const string UnfocusedStateName = "Unfocused";
        private const string ContentPresenterElementName = "ContentPresenter";
        protected const string OrientationPropertyName = "Orientation";
        protected const string LabelPositionPropertyName = "LabelPosition";
        protected const string LabelMarginPropertyName = "LabelMargin";
        protected const string ScalePropertyName = "Scale";
		#endregion //Constants

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            VisualStateManager.GoToState(this, FocusedStateName, true);
        }
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            VisualStateManager.GoToState(this, UnfocusedStateName, true);
        }
        protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            VisualStateManager.GoToState(this, MouseOverStateName, true);
        }
        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            VisualStateManager.GoToState(this, NormalStateName, true);
        }

		#region Public Properties

        /// <summary>
        /// Defaults to Vertical, the layout that RefreshVertical draws.
        /// </summary>
        public static DependencyProperty OrientationProperty = DependencyProperty.Register(OrientationPropertyName, typeof(Orientation), typeof(ColorLegend),
            new PropertyMetadata(Orientation.Vertical, 
                (sender, args) => ((ColorLegend)sender).OnPropertyChanged(new Common.PropertyChangedEventArgs<Orientation>(args.Property.Name, (Orientation)args.OldValue, (Orientation)args.NewValue))));

		#endregion //Public Properties		

        public ColorLegend()
        {
            // The canvas is built here rather than in the template, so it survives template
            // changes and is only re-parented by the ContentPresenter setter.
            content = new Canvas();
            content.Children.Add(_rectangle);
            DefaultStyleKey = typeof(ColorLegend);
            // Redraws follow the canvas's actual size, because drawing reads its ActualWidth and
            // ActualHeight.
            content.SizeChanged += (o,e) => Refresh(false);
            // Kept in a field so the same delegate instance is added to and removed from each
            // scale; only a change of the scale's Colors triggers a redraw.
            scale_PropertyChanged = (o, e) => { if (e.PropertyName == Scale.ColorsPropertyName) Refresh(false); };
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // The initial states are set without transitions, so the legend starts unfocused and
            // normal without animating.
            VisualStateManager.GoToState(this, UnfocusedStateName, false);
            VisualStateManager.GoToState(this, NormalStateName, false);
            // If the template has no element of that name, the cast gives null and the canvas is
            // not shown.
            this.ContentPresenter = GetTemplateChild(ContentPresenterElementName) as ContentPresenter;
        }

		#region Chart Layout System Dependency Properties

        public static DependencyProperty LabelPositionProperty = DependencyProperty.Register(LabelPositionPropertyName, typeof(Infragistics.Common.LabelPosition), typeof(ColorLegend),
            new PropertyMetadata(Common.LabelPosition.Left, (sender, args) => ((ColorLegend)sender).OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(args.Property.Name))));
        public static DependencyProperty LabelMarginProperty = DependencyProperty.Register(LabelMarginPropertyName, typeof(double), typeof(ColorLegend),
            new PropertyMetadata(2.0, (sender, args) => ((ColorLegend)sender).OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(args.Property.Name))));

        /// <summary>
        /// The typed args are required, because OnPropertyChanged casts Scale notifications to
        /// PropertyChangedEventArgs&lt;Scale&gt; to reach the old and new scales, and plain args
        /// would fail that cast.
        /// </summary>
        public static DependencyProperty ScaleProperty = DependencyProperty.Register(ScalePropertyName, typeof(Scale), typeof(ColorLegend),
            new PropertyMetadata(null, (sender, args) => ((ColorLegend)sender).OnPropertyChanged(new Common.PropertyChangedEventArgs<Scale>(args.Property.Name, (Scale)args.OldValue, (Scale)args.NewValue))));

		#endregion // Chart Layout System

        /// <summary>
        /// Bar that shows the gradient; its ImageBrush fill receives a new bitmap on each vertical
        /// redraw with a positive size.
        /// </summary>
        readonly System.Windows.Shapes.Rectangle _rectangle = new System.Windows.Shapes.Rectangle
        {
            Fill = new System.Windows.Media.ImageBrush()
        };
		#region Private Properties

        private ContentPresenter contentPresenter;
        private ContentPresenter ContentPresenter
        {
            get { return this.contentPresenter; }
            // The canvas is detached from the old presenter first, because a WPF element can have
            // only one visual parent.
            set
            {
                if (ContentPresenter != null)
                    ContentPresenter.Content = null;
                this.contentPresenter = value;
                if (ContentPresenter != null)
                    ContentPresenter.Content = content;
            }
        }

        private Canvas content;

		#endregion //Private Properties

		#region Properties


        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        public LabelPosition LabelPosition
        {
            get { return (LabelPosition)GetValue(LabelPositionProperty); }
            set { SetValue(LabelPositionProperty, value); }
        }

        public double LabelMargin
        {
            get { return (double)GetValue(LabelMarginProperty); }
            set { SetValue(LabelMarginProperty, value); }
        }

        public Scale Scale
        {
            get { return (Scale)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }
		#endregion //Properties

		#region Event internal members

		#region PropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Listeners are notified before the legend reacts, so they see the change before any
        /// redraw.
        /// </summary>
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs ea)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, ea);

            switch (ea.PropertyName)
            {
                case OrientationPropertyName:
                case LabelPositionPropertyName:
                case LabelMarginPropertyName:
                    Refresh(false);
                    break;
                case ScalePropertyName:
                    {
						var ea2 = (Common.PropertyChangedEventArgs<Scale>)ea;
                        if (ea2.OldValue != null)
                        {
                            // Deregistering and unsubscribing stop the replaced scale from
                            // redrawing this legend afterwards.
                            ea2.OldValue.DeregisterScaleable(this);
                            ea2.OldValue.PropertyChanged -= this.scale_PropertyChanged;
                        }
                        if (ea2.NewValue != null)
                        {
                            ea2.NewValue.RegisterScaleable(this);
                            ea2.NewValue.PropertyChanged += this.scale_PropertyChanged;
                        }
                        // Also runs when the new scale is null; RefreshVertical then returns
                        // without drawing.
                        Refresh(false);
                        break;
                    }

                default:
                    break;
            }
        }
		#endregion // PropertyChanged
		#endregion //Event internal members

		#region IScalable Members

        /// <summary>
        /// Returns null, so the legend hands the scale no value column of its own.
        /// </summary>
        public Infragistics.Common.DataSource.FastDoubleColumn ScaleableValues(IScale scale)
        {
            return null;
        }

        /// <summary>
        /// Called by the registered scale, so the bar and labels follow its new range.
        /// </summary>
        public void ScaleChanged(IScale scale)
        {
            Refresh(false);
        }

		#endregion

        private PropertyChangedEventHandler scale_PropertyChanged;

        bool _refreshDeferred = false;
        /// <summary>
        /// Every redraw runs synchronously and is chosen by Orientation; a value other than
        /// Horizontal or Vertical throws.
        /// </summary>
        private void Refresh(bool immediate)
        {
            _refreshDeferred = false;
            switch (Orientation)
            {
                case System.Windows.Controls.Orientation.Horizontal:
                    RefreshHorizontal();
                    break;
                case System.Windows.Controls.Orientation.Vertical:
                    RefreshVertical();
                    break;
                default:
                    throw new Exception(Orientation.ToString());
            }
        }

        private void RefreshVertical()
        {
            var localScale = Scale;
            // Nothing is drawn without a scale, finite actual bounds and a colour list, and the
            // previous children stay in place.
            if (localScale == null || !MathUtil.IsFinite(localScale.ActualMinimumValue) || !MathUtil.IsFinite(localScale.ActualMaximumValue) || localScale.Colors == null)
                return;
            // Sizes are truncated to whole pixels for the bitmap, so 40.7 becomes 40.
            var width = (int)content.ActualWidth;
            var height = (int)content.ActualHeight;
            // Clearing removes the last refresh's labels, and the bar is added back first so the
            // labels render above it.
            content.Children.Clear();
            content.Children.Add(_rectangle);
            
			
			//
			// Due to a bug (?) in WPF, hi-res image brushes (height >= ~65520 pixels) simply won't 
			// render, so we need to generate one of the right size.
			//
            if (width > 0 && height > 0)
            {
                // Paints one 1-pixel row per canvas row into a bitmap of exactly the canvas size.
                var drawing = new System.Windows.Media.DrawingVisual();
                var drawingContext = drawing.RenderOpen();
                var rect = new System.Windows.Rect(0, 0, width, 1);
                for (int y = 0; y < height; y++)
                {
                    // t runs from 0 to 1 while rows are written bottom-up; for height 101, y 0
                    // gives t 0 at row 100 (the bottom) and y 100 gives t 1 at row 0 (the top), so
                    // low scale values sit at the bottom.
                    double t = (double)y / (height - 1);
                    var clr = localScale.GetColor(t);
                    var brush = new System.Windows.Media.SolidColorBrush(clr);
                    rect.Y = height - 1 - y;
                    drawingContext.DrawRectangle(brush, null, rect);
                }
                drawingContext.Close();
                var img = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 0, 0, System.Windows.Media.PixelFormats.Default);
                img.Render(drawing);
                (_rectangle.Fill as System.Windows.Media.ImageBrush).ImageSource = img;
            }
            // The rectangle is sized to the canvas even when no bitmap was made.
            _rectangle.Width = width;
            _rectangle.Height = height;

            // Labels need a positive range, so equal bounds produce only the bar.
            if (localScale.ActualMaximumValue > localScale.ActualMinimumValue)
            {
                // The nice-ceilinged range is split into eleven parts before NiceRound picks the
                // final step.
                var rawLabelStep = (localScale.ActualMaximumValue - localScale.ActualMinimumValue).NiceCeiling() / 11;
                var labelStep = MathUtil.NiceRound(rawLabelStep);
                // n0 and n1 are the step multiples nearest the bounds; with step 10 and range 3 to
                // 98 they are 0 and 10, giving candidates 0 to 100, and any candidate whose
                // position falls off the bar is skipped below.
                var n0 = (int)Math.Round(localScale.ActualMinimumValue / labelStep);
                var n1 = (int)Math.Round(localScale.ActualMaximumValue / labelStep);

                // Decimal places the step needs: step 0.5 gives -floor(log10 0.5) = 1 digit, while
                // steps of 1 or more give 0.
                var numDigits = (int)Math.Max(-Math.Floor(Math.Log10(labelStep)), 0); 

                var format = "{0:N1}";
                // A LabelFormat may carry a {precision} placeholder, so "{0:N{precision}}" becomes
                // "{0:N1}" for step 0.5; a format without it is used as given.
                if (localScale.LabelFormat != null)
                    format = localScale.LabelFormat.Replace("{precision}",numDigits.ToString());
                
                
                for (int n = n0; n <= n1; ++n)
                {
                    var val = n * labelStep;
                    var scaledVal = localScale.GetScaledValue(val);
                    // The value is rounded to the step's digits first, so floating error from n *
                    // labelStep, such as 3 * 0.1, doesn't reach formats without a fixed precision.
                    var s = string.Format(format, Math.Round(val,numDigits));
                    // Scaled values run from 0 at the bottom to 1 at the top, matching the bar,
                    // and labels whose position lies outside the canvas height are skipped.
                    var y = (1.0 - scaledVal) * height;
                    if (y >= 0 && y <= height)
                    {
                        var txt = new TextBlock
                        {
                            Text = s,                           
                        };
                        // Text settings are copied as local values when the label is created, so
                        // later font or foreground changes on the control show only after the next
                        // redraw.
                        txt.Foreground = this.Foreground;
                        txt.FontSize = this.FontSize;
                        txt.FontStyle = this.FontStyle;
                        txt.FontWeight = this.FontWeight;
                        txt.FontFamily = this.FontFamily;

                        // Measuring with unbounded size yields the label's natural height, which
                        // is used to centre it on its value's row.
                        txt.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                        Canvas.SetTop(txt, y - 0.5 * txt.DesiredSize.Height);
                        // With Right, the label starts LabelMargin past the bar's right edge.
                        // Otherwise Canvas.Right of width + LabelMargin puts the label's right
                        // edge LabelMargin to the left of the canvas; for a bar 30 wide with
                        // margin 2, Right is 32. Both positions lie outside the canvas, which does
                        // not clip its children by default.
                        if (LabelPosition == Common.LabelPosition.Right)
                            Canvas.SetLeft(txt, width + LabelMargin);
                        else
                            Canvas.SetRight(txt, width + LabelMargin);
                        content.Children.Add(txt);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the same preconditions as RefreshVertical and draws the same bar turned: low
        /// values at the left, labels below the bar for LabelPosition.Bottom and above it
        /// otherwise.
        /// </summary>
        private void RefreshHorizontal()
        {
            var localScale = Scale;
            if (localScale == null ||
                !MathUtil.IsFinite(localScale.ActualMinimumValue) ||
                !MathUtil.IsFinite(localScale.ActualMaximumValue) ||
                localScale.Colors == null)
                return;
            var width = (int)content.ActualWidth;
            var height = (int)content.ActualHeight;
            content.Children.Clear();
            content.Children.Add(_rectangle);

            if (width > 0 && height > 0)
            {
                // One 1-pixel column per canvas column, t running from 0 at the left to 1 at the
                // right.
                var drawing = new System.Windows.Media.DrawingVisual();
                var drawingContext = drawing.RenderOpen();
                var rect = new System.Windows.Rect(0, 0, 1, height);
                for (int x = 0; x < width; x++)
                {
                    rect.X = x;
                    drawingContext.DrawRectangle(new System.Windows.Media.SolidColorBrush(localScale.GetColor((double)x / (width - 1))), null, rect);
                }
                drawingContext.Close();
                var img = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 0, 0, System.Windows.Media.PixelFormats.Default);
                img.Render(drawing);
                (_rectangle.Fill as System.Windows.Media.ImageBrush).ImageSource = img;
            }
            _rectangle.Width = width;
            _rectangle.Height = height;

            if (localScale.ActualMaximumValue > localScale.ActualMinimumValue)
            {
                // Steps, candidates and format as in RefreshVertical.
                var labelStep = MathUtil.NiceRound((localScale.ActualMaximumValue - localScale.ActualMinimumValue).NiceCeiling() / 11);
                var numDigits = (int)Math.Max(-Math.Floor(Math.Log10(labelStep)), 0);
                var format = localScale.LabelFormat != null ? localScale.LabelFormat.Replace("{precision}", numDigits.ToString()) : "{0:N1}";
                for (int n = (int)Math.Round(localScale.ActualMinimumValue / labelStep); n <= (int)Math.Round(localScale.ActualMaximumValue / labelStep); ++n)
                {
                    var val = n * labelStep;
                    var x = localScale.GetScaledValue(val) * width;
                    if (x >= 0 && x <= width)
                    {
                        var txt = new TextBlock
                        {
                            Text = string.Format(format, Math.Round(val, numDigits)),
                            Foreground = this.Foreground,
                            FontSize = this.FontSize,
                            FontStyle = this.FontStyle,
                            FontWeight = this.FontWeight,
                            FontFamily = this.FontFamily,
                        };
                        // Centred on its value's column, LabelMargin below or above the bar.
                        txt.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                        Canvas.SetLeft(txt, x - 0.5 * txt.DesiredSize.Width);
                        if (LabelPosition == Common.LabelPosition.Bottom)
                            Canvas.SetTop(txt, height + LabelMargin);
                        else
                            Canvas.SetBottom(txt, height + LabelMargin);
                        content.Children.Add(txt);
                    }
                }
            }
        }
    }
}
