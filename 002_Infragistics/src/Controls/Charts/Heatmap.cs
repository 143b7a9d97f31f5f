/*
 * Draws a two-dimensional array as a grid of coloured cells in WPF, with row and column labels in
 * a margin, grid lines, a hover highlight with a tooltip popup, a drag rectangle and clipboard
 * copy and paste. Every dependency property change goes through OnPropertyChanged, which raises
 * PropertyChanged and then sets refreshGridPending or refreshHeatmapPending and calls Refresh.
 * Refresh queues itself on the dispatcher, so several changes in one pass produce a single redraw.
 * The redraw paints cells with GDI+ straight into a WriteableBitmap that backs the grid canvas,
 * and rebuilds the grid lines and pooled label TextBlocks. Layout derives Viewport from the
 * content size, mouse handlers map positions to cells through Pick, and Paste turns an XML
 * spreadsheet on the clipboard into a new double array and new label sources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.IO;
using System.Xml;
using Research.Windows.Util;
using System.Threading;
using Infragistics.Common;
using Path = System.Windows.Shapes.Path;

namespace Infragistics.Controls.Charts
{
    /// <summary>
    /// Control used for displaying one- and two-dimensional arrays.
    /// </summary>
    [TemplateVisualState(Name = NormalVisualStateName, GroupName = "CommonStates")]
    [TemplateVisualState(Name = MouseOverVisualStateName, GroupName = "CommonStates")]
    public class Heatmap : Control, INotifyPropertyChanged, IScaleable
    {
        #region members
        /// <summary>
        /// Name of the Normal visual state.
        /// </summary>
        public const string NormalVisualStateName = "Normal";
        /// <summary>
        /// Name of the MouseOver visual state.
        /// </summary>
        public const string MouseOverVisualStateName = "MouseOver";
        /// <summary>
        /// Name of the Focused visual state.
        /// </summary>
        public const string FocusedVisualStateName = "Focused";
        /// <summary>
        /// Name of the Unfocused visual state.
        /// </summary>
        public const string UnfocusedVisualStateName = "Unfocused";

        /// <summary>
        /// Name of the ContentPresenter template part
        /// </summary>
        public const string ContentPresenterElementName = "ContentPresenter";

        #region private

        /// <summary>
        /// Template part that shows the content canvas; it is assigned through the ContentPresenter
        /// property from OnApplyTemplate.
        /// </summary>
        private ContentPresenter contentPresenter;

        /// <summary>
        /// Root canvas built in code and shown through the template's presenter. It holds the grid
        /// lines, the cell canvas, the popup, the highlight and every label TextBlock, and its
        /// SizeChanged event drives Layout.
        /// </summary>
        private Canvas content = new Canvas();
        /// <summary>
        /// Sized and positioned to Viewport in OnPropertyChanged, so its coordinates start at the
        /// top-left cell. The clip keeps the preview and drag rectangles inside the cell area.
        /// </summary>
        private Canvas gridCanvas = new Canvas() { ClipToBounds = true };
        /// <summary>
        /// Serves as gridCanvas's background. Refresh replaces the null ImageSource with a
        /// WriteableBitmap and keeps reusing it while the pixel size stays the same.
        /// </summary>
        private ImageBrush imageBrush = new ImageBrush() { ImageSource = null };
        /// <summary>
        /// Grid lines, drawn in content coordinates, with Stroke and StrokeThickness bound to the
        /// control. Hit testing is off on this and the other overlay paths so the mouse events
        /// reach the control beneath them.
        /// </summary>
        private Path gridPath = new Path() { IsHitTestVisible = false };
        /// <summary>
        /// Child of gridCanvas, so PreviewRect is read in cell-area coordinates; its look comes
        /// from PreviewStyle.
        /// </summary>
        private Path previewPath = new Path() { IsHitTestVisible = false };
        /// <summary>
        /// Child of gridCanvas showing DragRect during a left-button drag; its look comes from
        /// DragStyle.
        /// </summary>
        private Path dragPath = new Path() { IsHitTestVisible = false };
        /// <summary>
        /// Child of content, in content coordinates; marks the hovered cell's row band in the left
        /// label margin and its column band in the top margin.
        /// </summary>
        private Path highlightPath = new Path() { IsHitTestVisible = false };
        /// <summary>
        /// Shows the content loaded from ItemToolTip, with DataContext set to the hovered item,
        /// offset from the cursor.
        /// </summary>
        private Popup popup = new Popup() { AllowsTransparency = true, IsHitTestVisible = false };

        /// <summary>
        /// Formatters for column labels, row labels and the text drawn in cells; their FormatString
        /// is updated when ColumnFormat, RowFormat or ItemFormat changes.
        /// </summary>
        private StringFormatter columnFormatter = new StringFormatter();
        private StringFormatter rowFormatter = new StringFormatter();
        private StringFormatter itemFormatter = new StringFormatter();
        /// <summary>
        /// Copy of the Window property; it is stored here and not read anywhere else in this class.
        /// </summary>
        private Rect window = new Rect(0, 0, 1, 1);

        /// <summary>
        /// Copy of Viewport that Refresh reads. OnPropertyChanged updates it before calling
        /// RefreshGrid and RefreshHeatmap, so the deferred pass sees the current value.
        /// </summary>
        private Rect viewport = Rect.Empty;

        /// <summary>
        /// Starts true, so the first refresh that has a viewport, a scale and array data paints the
        /// cells. refreshGridPending starts false.
        /// </summary>
        private bool refreshHeatmapPending = true;

        /// <summary>
        /// Drag is set while the left button holds mouse capture; None otherwise.
        /// </summary>
        enum MouseMode
        {
            None,
            Drag
        };

        private MouseMode mouseMode = MouseMode.None;
        /// <summary>
        /// Press position in gridCanvas coordinates; it stays fixed as one corner of DragRect while
        /// the other corner follows the mouse.
        /// </summary>
        private Point mouseAnchor;
        /// <summary>
        /// Cell under the mouse, or null. OnMouseMove compares it with != against a new Pick
        /// result, and Pick builds a new instance on every call.
        /// </summary>
        private MouseOverEventArgs mouseOver;

        /// <summary>
        /// Pool with a high-water mark: Start rewinds, Get hands out pooled items in order and
        /// creates one only when the pool is used up, and Stop destroys whatever this pass did not
        /// hand out. For example, with 10 pooled items and 6 Get calls, Stop destroys 4 of them.
        /// </summary>
        private class Cache<T>
        {
            private List<T> cache = new List<T>();
            int hwm;

            public void Start()
            {
                // Rewinds without discarding anything, so the items from the last pass are handed
                // out again in the same order.
                hwm = 0;
            }

            public T Get(Func<T> initialise)
            {
                T value;
                // Reaching the pool's count means every existing item is already in use this pass,
                // so a new one is created and kept.
                if (hwm == cache.Count)
                {
                    value = initialise();
                    cache.Add(value);
                }
                else
                {
                    value = cache[hwm];
                }

                hwm++;

                return value;
            }

            public void Stop(Action<T> destroy)
            {
                // Removes from the end of the list, so items 0 to hwm-1, which were handed out
                // this pass, stay in place.
                while (hwm < cache.Count)
                {
                    destroy(cache[cache.Count - 1]);
                    cache.RemoveAt(cache.Count - 1);
                }
            }
        }

        /// <summary>
        /// Label TextBlocks for rows and columns. The initialiser adds each one to content.Children
        /// and the destroy action removes it, so the canvas holds only the labels used in the last
        /// grid pass.
        /// </summary>
        private Cache<TextBlock> textBlockCache = new Cache<TextBlock>();
        #endregion

        #endregion // Members

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="Heatmap"/> class.
        /// </summary>
        public Heatmap()
        {
            // Makes WPF look up the default template under the Heatmap type key.
            DefaultStyleKey = typeof(Heatmap);
            // Bindings use the control as Source and the property-name constants as paths, so
            // later changes reach the paths without passing through OnPropertyChanged.
            gridPath.SetBinding(Path.StrokeProperty, new Binding(StrokePropertyName) { Source = this });
            gridPath.SetBinding(Path.StrokeThicknessProperty, new Binding(StrokeThicknessPropertyName) { Source = this });
            previewPath.SetBinding(Path.StyleProperty, new Binding(PreviewStylePropertyName) { Source = this });
            dragPath.SetBinding(Path.StyleProperty, new Binding(DragStylePropertyName) { Source = this });
            highlightPath.SetBinding(Path.StyleProperty, new Binding(HighlightStylePropertyName) { Source = this });
            // Cells are painted as the canvas background, so the preview and drag paths added to
            // it draw on top and are clipped to the cell area.
            gridCanvas.Background = imageBrush;
            gridCanvas.Children.Add(previewPath);
            gridCanvas.Children.Add(dragPath);
            // Order of children sets stacking when ZIndex values are equal: gridPath first, then
            // the cell canvas, the popup and the highlight. RefreshGridDisplayMode raises gridPath
            // above the cells when needed.
            content.Children.Add(gridPath);
            content.Children.Add(gridCanvas);
            content.Children.Add(popup);
            content.Children.Add(highlightPath);
            // A resize recomputes Viewport, and through OnPropertyChanged that resizes gridCanvas
            // and queues a redraw.
            content.SizeChanged += (o, e) => { Layout(); };
            // The GridDisplayMode callback does not run for its default value, so the default mode
            // is applied here explicitly.
            RefreshGridDisplayMode();
        }

        #endregion // Constructor

        #region Base class overrides

        /// <summary>
        /// When overridden in a derived class, is invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the template has no such part, the as-cast yields null and the setter detaches
            // content from any earlier presenter.
            this.ContentPresenter = this.GetTemplateChild(ContentPresenterElementName) as ContentPresenter;
        }

        /// <summary>
        /// Gets or sets the part of the visual tree that displays the chart.
        /// </summary>
        /// <value>The chart presenter.</value>
        public ContentPresenter ContentPresenter
        {
            get
            {
                return this.contentPresenter;
            }
            set
            {
                // An element can have only one visual parent, so content is cleared from the old
                // presenter before it is given to the new one.
                if (this.ContentPresenter != value)
                {
                    if (this.ContentPresenter != null)
                    {
                        this.ContentPresenter.Content = null;
                    }

                    this.contentPresenter = value;
                    if (this.ContentPresenter != null)
                    {
                        this.ContentPresenter.Content = this.content;
                    }
                }
            }
        }

        /// <summary>
        /// Cell area in content coordinates, computed by Layout. It is Empty when the content is
        /// too small to leave any cell area.
        /// </summary>
        public Rect Viewport
        {
            get { return (Rect)GetValue(ViewportProperty); }
            private set { SetValue(ViewportProperty, value); }
        }

        /// <summary>
        /// Each property callback wraps the old and new values in a typed PropertyChangedEventArgs
        /// and sends them through OnPropertyChanged, which raises PropertyChanged and then runs the
        /// update for that property name.
        /// </summary>
        public static readonly DependencyProperty ViewportProperty =
            DependencyProperty.Register("Viewport", typeof(Rect), typeof(Heatmap), new PropertyMetadata(Rect.Empty, (sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<Rect>(ViewportPropertyName, (Rect)e.OldValue, (Rect)e.NewValue))));

        internal const string ViewportPropertyName = "Viewport";

        /// <summary>
        /// Rectangle in gridCanvas coordinates that RefreshPreview leaves clear while shading the
        /// rest of the cell area; Empty hides the preview.
        /// </summary>
        public Rect PreviewRect
        {
            get { return (Rect)GetValue(PreviewRectProperty); }
            internal set { SetValue(PreviewRectProperty, value); }
        }

        public static readonly DependencyProperty PreviewRectProperty =
            DependencyProperty.Register("PreviewRect", typeof(Rect), typeof(Heatmap), new PropertyMetadata(Rect.Empty, (sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<Rect>(PreviewRectPropertyName, (Rect)e.OldValue, (Rect)e.NewValue))));

        internal const string PreviewRectPropertyName = "PreviewRect";

        /// <summary>
        /// Applied to previewPath through a binding set up in the constructor.
        /// </summary>
        public Style PreviewStyle
        {
            get { return (Style)GetValue(PreviewStyleProperty); }
            set { SetValue(PreviewStyleProperty, value); }
        }

        public static readonly DependencyProperty PreviewStyleProperty =
            DependencyProperty.Register("PreviewStyle", typeof(Style), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<Style>(PreviewStylePropertyName, (Style)e.OldValue, (Style)e.NewValue))));

        internal const string PreviewStylePropertyName = "PreviewStyle";

        /// <summary>
        /// Set by the mouse handlers during a left-button drag and reset to Empty on release, which
        /// hides dragPath.
        /// </summary>
        public Rect DragRect
        {
            get { return (Rect)GetValue(DragRectProperty); }
            internal set { SetValue(DragRectProperty, value); }
        }

        public static readonly DependencyProperty DragRectProperty =
            DependencyProperty.Register("DragRect", typeof(Rect), typeof(Heatmap), new PropertyMetadata(Rect.Empty, (sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<Rect>(DragRectPropertyName, (Rect)e.OldValue, (Rect)e.NewValue))));

        internal const string DragRectPropertyName = "DragRect";

        public Style DragStyle
        {
            get { return (Style)GetValue(DragStyleProperty); }
            set { SetValue(DragStyleProperty, value); }
        }

        public static readonly DependencyProperty DragStyleProperty =
            DependencyProperty.Register("DragStyle", typeof(Style), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<Style>(DragStylePropertyName, (Style)e.OldValue, (Style)e.NewValue))));

        internal const string DragStylePropertyName = "DragStyle";


        public Style HighlightStyle
        {
            get { return (Style)GetValue(HighlightStyleProperty); }
            set { SetValue(HighlightStyleProperty, value); }
        }

        public static readonly DependencyProperty HighlightStyleProperty =
            DependencyProperty.Register("HighlightStyle", typeof(Style), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<Style>(HighlightStylePropertyName, (Style)e.OldValue, (Style)e.NewValue))));

        internal const string HighlightStylePropertyName = "HighlightStyle";


        /// <summary>
        /// Before draws the grid lines over the cells, Behind puts them under the cell canvas, and
        /// None hides them.
        /// </summary>
        public GridDisplayMode GridDisplayMode
        {
            get { return (GridDisplayMode)GetValue(GridDisplayModeProperty); }
            set { SetValue(GridDisplayModeProperty, value); }
        }

        public static readonly DependencyProperty GridDisplayModeProperty =
            DependencyProperty.Register("GridDisplayMode", typeof(GridDisplayMode), typeof(Heatmap), new PropertyMetadata(GridDisplayMode.Before, (sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<GridDisplayMode>(GridDisplayModePropertyName, (GridDisplayMode)e.OldValue, (GridDisplayMode)e.NewValue))));

        internal const string GridDisplayModePropertyName = "GridDisplayMode";

        /// <summary>
        /// Flags read by Refresh: Rows makes the bitmap one pixel per column across, and Columns
        /// makes it one pixel per row down. The image brush then stretches those pixels over the
        /// cell area.
        /// </summary>
        public DisplayMode DisplayMode
        {
            get { return (DisplayMode)GetValue(DisplayModeProperty); }
            set { SetValue(DisplayModeProperty, value); }
        }

        public static readonly DependencyProperty DisplayModeProperty =
            DependencyProperty.Register("DisplayMode", typeof(DisplayMode), typeof(Heatmap), new PropertyMetadata(DisplayMode.None, (sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<DisplayMode>(DisplayModePropertyName, (DisplayMode)e.OldValue, (DisplayMode)e.NewValue))));

        internal const string DisplayModePropertyName = "DisplayMode";

        /// <summary>
        /// Row labels; they are drawn only when the value is an IList, one per stepped row, up to
        /// the row count of the data.
        /// </summary>
        public IEnumerable RowsSource
        {
            get { return (IEnumerable)GetValue(RowsSourceProperty); }
            set { SetValue(RowsSourceProperty, value); }
        }

        public static readonly DependencyProperty RowsSourceProperty =
            DependencyProperty.Register("RowsSource", typeof(IEnumerable), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<IEnumerable>(RowsSourcePropertyName, (IEnumerable)e.OldValue, (IEnumerable)e.NewValue))));

        internal const string RowsSourcePropertyName = "RowsSource";

        /// <summary>
        /// Format applied to each row label through rowFormatter.
        /// </summary>
        public string RowFormat
        {
            get { return (string)GetValue(RowFormatProperty); }
            set { SetValue(RowFormatProperty, value); }
        }

        public static readonly DependencyProperty RowFormatProperty =
            DependencyProperty.Register("RowFormat", typeof(string), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<string>(RowFormatPropertyName, (string)e.OldValue, (string)e.NewValue))));

        internal const string RowFormatPropertyName = "RowFormat";


        /// <summary>
        /// Column labels; like RowsSource, they are used only when the value is an IList.
        /// </summary>
        public IEnumerable ColumnsSource
        {
            get { return (IEnumerable)GetValue(ColumnsSourceProperty); }
            set { SetValue(ColumnsSourceProperty, value); }
        }

        public static readonly DependencyProperty ColumnsSourceProperty =
            DependencyProperty.Register("ColumnsSource", typeof(IEnumerable), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<IEnumerable>(ColumnsSourcePropertyName, (IEnumerable)e.OldValue, (IEnumerable)e.NewValue))));

        internal const string ColumnsSourcePropertyName = "ColumnsSource";

        public string ColumnFormat
        {
            get { return (string)GetValue(ColumnFormatProperty); }
            set { SetValue(ColumnFormatProperty, value); }
        }

        public static readonly DependencyProperty ColumnFormatProperty =
            DependencyProperty.Register("ColumnFormat", typeof(string), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<string>(ColumnFormatPropertyName, (string)e.OldValue, (string)e.NewValue))));

        internal const string ColumnFormatPropertyName = "ColumnFormat";

        /// <summary>
        /// Only an Array is drawn, and it is read with GetLength(1), so it must have two
        /// dimensions: rows first, then columns. Without ValueMemberPath, Refresh reads it as
        /// double[,].
        /// </summary>
        public object ItemsSource
        {
            get { return GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(object), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<object>(ItemsSourcePropertyName, e.OldValue, e.NewValue))));

        internal const string ItemsSourcePropertyName = "ItemsSource";

        /// <summary>
        /// When set, Refresh reads each element's value through a Property with this path and casts
        /// it to double; when null, the elements are read directly from a double[,].
        /// </summary>
        public string ValueMemberPath
        {
            get { return (string)GetValue(ValueMemberPathProperty); }
            set { SetValue(ValueMemberPathProperty, value); }
        }

        public static readonly DependencyProperty ValueMemberPathProperty =
            DependencyProperty.Register("ValueMemberPath", typeof(string), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<string>(ValueMemberPathPropertyName, (string)e.OldValue, (string)e.NewValue))));

        internal const string ValueMemberPathPropertyName = "ValueMemberPath";

        /// <summary>
        /// 255 brushes that cover the scaled range from 0 to 1. It is cleared whenever the scale or
        /// its properties change and rebuilt on the next repaint.
        /// </summary>
        private System.Drawing.SolidBrush[] _palette;

        /// <summary>
        /// Turns raw values into a 0 to 1 position and colours. OnPropertyChanged registers the
        /// control with the new scale and listens for its property changes.
        /// </summary>
        public Infragistics.Common.Scale ValueScale
        {
            get
            {
                return (Infragistics.Common.Scale)this.GetValue(ValueScaleProperty);
            }
            set
            {
                this.SetValue(ValueScaleProperty, value);
            }
        }

        public static readonly DependencyProperty ValueScaleProperty =
            DependencyProperty.Register("ValueScale", typeof(Infragistics.Common.Scale), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<Infragistics.Common.Scale>(ValueScalePropertyName, (Infragistics.Common.Scale)e.OldValue, (Infragistics.Common.Scale)e.NewValue))));

        internal const string ValueScalePropertyName = "ValueScale";

        /// <summary>
        /// Its content is loaded into popup.Child each time this changes; a null template leaves
        /// the popup without a child, and then it never opens.
        /// </summary>
        public DataTemplate ItemToolTip
        {
            get { return (DataTemplate)GetValue(ItemToolTipProperty); }
            set { SetValue(ItemToolTipProperty, value); }
        }

        public static readonly DependencyProperty ItemToolTipProperty =
            DependencyProperty.Register("ItemToolTip", typeof(DataTemplate), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<DataTemplate>(ItemToolTipPropertyName, (DataTemplate)e.OldValue, (DataTemplate)e.NewValue))));

        internal const string ItemToolTipPropertyName = "ItemToolTip";

        /// <summary>
        /// When it is not blank, Refresh draws each item's formatted text in its cell.
        /// </summary>
        public string ItemFormat
        {
            get { return (string)GetValue(ItemFormatProperty); }
            set { SetValue(ItemFormatProperty, value); }
        }

        public static readonly DependencyProperty ItemFormatProperty =
            DependencyProperty.Register("ItemFormat", typeof(string), typeof(Heatmap), new PropertyMetadata((sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<string>(ItemFormatPropertyName, (string)e.OldValue, (string)e.NewValue))));

        internal const string ItemFormatPropertyName = "ItemFormat";

        // Stroke
        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        /// <summary>
        /// Default stroke is black; gridPath is bound to this property.
        /// </summary>
        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register("Stroke", typeof(Brush), typeof(Heatmap), new PropertyMetadata(new SolidColorBrush(Colors.Black), (sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<Brush>(StrokePropertyName, (Brush)e.OldValue, (Brush)e.NewValue))));

        internal const string StrokePropertyName = "Stroke";


        // StrokeThickness
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        /// <summary>
        /// Default grid line thickness of 0.75 pixels, bound to gridPath.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(double), typeof(Heatmap), new PropertyMetadata(0.75d, (sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<double>(StrokeThicknessPropertyName, (double)e.OldValue, (double)e.NewValue))));

        internal const string StrokeThicknessPropertyName = "StrokeThickness";

        public TextAlignment TextAlignment
        {
            get { return (TextAlignment)GetValue(TextAlignmentProperty); }
            set { SetValue(TextAlignmentProperty, value); }
        }

        /// <summary>
        /// Bound to the TextAlignment of every label TextBlock when that block is created.
        /// </summary>
        public static readonly DependencyProperty TextAlignmentProperty =
            DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(Heatmap), new PropertyMetadata(TextAlignment.Right, (sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<TextAlignment>(TextAlignmentPropertyName, (TextAlignment)e.OldValue, (TextAlignment)e.NewValue))));

        internal const string TextAlignmentPropertyName = "TextAlignment";

        /// <summary>
        /// Width of the label margins on the left and top. Layout offsets Viewport by it, it is the
        /// width given to new label blocks, and it sets the height of the highlight band in the top
        /// margin.
        /// </summary>
        public double TextWidth
        {
            get { return (double)GetValue(TextWidthProperty); }
            set { SetValue(TextWidthProperty, value); }
        }

        public static readonly DependencyProperty TextWidthProperty =
            DependencyProperty.Register("TextWidth", typeof(double), typeof(Heatmap), new PropertyMetadata(32d, (sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<double>(TextWidthPropertyName, (double)e.OldValue, (double)e.NewValue))));

        internal const string TextWidthPropertyName = "TextWidth";

        /// <summary>
        /// Hover and click events for cells. They all receive the current mouseOver instance, which
        /// carries the row, the column and the array element.
        /// </summary>
        public event EventHandler<MouseOverEventArgs> ItemMouseEnter;

        /// <summary>
        /// Raises the ItemMouseEnter event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnItemMouseEnter(MouseOverEventArgs e)
        {
            if (ItemMouseEnter != null)
            {
                ItemMouseEnter(this, e);
            }
        }

        public event EventHandler<MouseOverEventArgs> ItemMouseMove;

        /// <summary>
        /// Raises the ItemMouseMove event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnItemMouseMove(MouseOverEventArgs e)
        {
            if (ItemMouseMove != null)
            {
                ItemMouseMove(this, e);
            }
        }

        public event EventHandler<MouseOverEventArgs> ItemMouseLeave;

        /// <summary>
        /// Raises the ItemMouseLeave event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnItemMouseLeave(MouseOverEventArgs e)
        {
            if (ItemMouseLeave != null)
            {
                ItemMouseLeave(this, e);
            }
        }

        public event EventHandler<MouseOverEventArgs> ItemMouseLeftButtonDown;

        /// <summary>
        /// Raises the ItemMouseLeftButtonDown event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnItemMouseLeftButtonDown(MouseOverEventArgs e)
        {
            if (ItemMouseLeftButtonDown != null)
            {
                ItemMouseLeftButtonDown(this, e);
            }
        }

        public event EventHandler<MouseOverEventArgs> ItemMouseLeftButtonUp;

        /// <summary>
        /// Raises the ItemMouseLeftButtonUp event
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnItemMouseLeftButtonUp(MouseOverEventArgs e)
        {
            if (ItemMouseLeftButtonUp != null)
            {
                ItemMouseLeftButtonUp(this, e);
            }
        }

        /// <summary>
        /// Default covers the unit square; changes are copied into the window field only.
        /// </summary>
        public Rect Window
        {
            get { return (Rect)GetValue(WindowProperty); }
            set { SetValue(WindowProperty, value); }
        }

        public static readonly DependencyProperty WindowProperty =
            DependencyProperty.Register("Window", typeof(Rect), typeof(Heatmap), new PropertyMetadata(new Rect(0, 0, 1, 1), (sender, e) => (sender as Heatmap).OnPropertyChanged(new PropertyChangedEventArgs<Rect>(WindowPropertyName, (Rect)e.OldValue, (Rect)e.NewValue))));

        internal const string WindowPropertyName = "Window";

        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
        }

        /// <summary>
        /// Puts the array on the clipboard as comma-separated text: a header line holding a blank
        /// cell followed by the column labels, then one line per row holding its label and values.
        /// For a 2×2 array with columns A and B this gives " ,A,B" and then lines like "r0, 1, 2".
        /// Nothing happens when ItemsSource is not an Array.
        /// </summary>
        public void Copy()
        {
            Array array = ItemsSource as Array;
            StringBuilder msg = new StringBuilder();
            IList columns = ColumnsSource as IList;
            IList rows = RowsSource as IList;

            if (array == null)
                return;

            msg.Append(" ");

            // Column labels are padded: when ColumnsSource is not an IList or is shorter than the
            // data, the formatter gets null for those columns.
            for (int col = 0; col < array.GetLength(1); col++)
            {
                msg.Append(",");
                msg.Append(columnFormatter.Format(columns != null && col < columns.Count ? columns[col] : null));
            }
            msg.Append("\n");

            // Values are read through ValueMemberPath, which may be null; the result is appended
            // with StringBuilder.Append(object).
            Property property = new Property() { PropertyPath = this.ValueMemberPath };

            for (int row = 0; row < array.GetLength(0); row++)
            {
                msg.Append(rowFormatter.Format(rows != null && row < rows.Count ? rows[row] : null));
                for (int col = 0; col < array.GetLength(1); col++)
                {
                    msg.Append(", ");
                    msg.Append(property.GetValue(array.GetValue(row, col)));
                }
                msg.Append("\n");
            }

            DataObject data = new DataObject();

            // Stored as a UTF-8 stream under the CSV clipboard format. Passing true to
            // SetDataObject keeps the data on the clipboard after the application exits.
            byte[] msgBytes = Encoding.UTF8.GetBytes(msg.ToString());
            MemoryStream s = new MemoryStream(msgBytes);

            data.SetData(DataFormats.CommaSeparatedValue, s);
            Clipboard.SetDataObject(data, true);
        }

        /// <summary>
        /// Reads the clipboard, which can throw while another process holds it open. It tries up to
        /// five times and yields the thread with Sleep(0) between tries. Only the "Xml Spreadsheet"
        /// format is requested; when it is missing or is not a MemoryStream, the as-cast gives null
        /// and pasteXmlSpreadsheet returns at once.
        /// </summary>
        public void Paste()
        {
            IDataObject iData = null;
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    iData = Clipboard.GetDataObject();
                    break;
                }
                catch (Exception)
                {
                    Thread.Sleep(0);
                }
            }
            if (iData != null)
            {
                pasteXmlSpreadsheet(iData.GetData("Xml Spreadsheet", true) as MemoryStream);
            }
        }

        private void pasteCSV(string str)
        {
            if (str != null)
            {
                int rowCount = 0;

                List<string> csvRows = new List<string>();
                int maxColCount = 0;

                List<string> csvCols = new List<string>();

                using (StringReader sr = new StringReader(str))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] colVals = line.Split(',');

                        maxColCount = Math.Max(colVals.Length, maxColCount);

                        rowCount++;
                    }
                }

                using (StringReader sr = new StringReader(str))
                {
                    string line;
                    int row = 0;

                    while ((line = sr.ReadLine()) != null)
                    {
                        string[] colVals = line.Split(',');

                        for (int col = 0; col < maxColCount; col++)
                        {
                        }

                        row++;
                    }
                }
            }
        }

        /// <summary>
        /// Parses the first Table in an XML spreadsheet stream with a state machine: state 0 looks
        /// for Table, 1 for Row, 2 for Cell and 3 for Data. Row 0 supplies the column labels,
        /// column 0 the row labels, and every other cell a number. ss:Index attributes are 1-based
        /// and jump ahead; without one the row or column just increments. In the example above, the
        /// Row with index 3 becomes row 2 and its Cell with index 7 becomes column 6, so 3.784
        /// lands at matrix[1][5].
        /// </summary>
        private void pasteXmlSpreadsheet(MemoryStream memoryStream)
        {
            /*
       <Worksheet ss:Name="Sheet1">
              <Table ss:ExpandedColumnCount="1" ss:ExpandedRowCount="5" x:FullColumns="1"
                       x:FullRows="1">
                      <Row>
                          <Cell>
                              <Data ss:Type="String">Voltage 1 ( V )</Data>
                          </Cell>
                          <Cell ss:Index="3">
                              <Data ss:Type="String">Voltage 2 ( V )</Data>
                          </Cell>
                      </Row>
                      <Row ss:Index="3">
                          <Cell ss:Index="7">
                              <Data ss:Type="Number">3.784</Data>
                          </Cell>
                          <Cell ss:Index="9">
                              <Data ss:Type="Number">3.785</Data>
                          </Cell>
                      </Row>
                  </Table>
             </Worksheet>*/
            if (memoryStream == null)
            {
                return;
            }

            // Element names are matched on reader.Name, which includes any prefix, and attributes
            // are read by their qualified name "ss:Index".
            XmlReader reader = XmlReader.Create(memoryStream);

            int state = 0;

            int row = -1;
            int col = -1;

            List<string> rows = null;
            List<List<double>> matrix = null;
            List<string> columns = null;

            while (reader.Read())
            {
                if (state == 0)
                {
                    if (reader.NodeType == XmlNodeType.Element && "Table".Equals(reader.Name))
                    {
                        // Everything is reset when Table starts, so row and column counting starts
                        // at -1 and the first unindexed Row or Cell becomes 0.
                        state = 1;

                        row = -1;
                        col = -1;

                        rows = new List<string>();

                        col = -1;
                        columns = new List<string>();

                        matrix = new List<List<double>>();
                    }
                    continue;
                }

                if (state == 1)
                {
                    if (reader.NodeType == XmlNodeType.Element && "Row".Equals(reader.Name))
                    {
                        if (reader.HasAttributes && reader.GetAttribute("ss:Index") != null)
                        {
                            // int.Parse throws on an index that is not an integer; the index is
                            // converted to 0-based.
                            row = int.Parse(reader.GetAttribute("ss:Index")) - 1;
                        }
                        else
                        {
                            row++;
                        }

                        // Adds empty lists until matrix has one entry per data row above the
                        // header. For example, row 2 makes the count 2, so matrix[row - 1] exists
                        // when its cells arrive.
                        while (row > matrix.Count)
                        {
                            matrix.Add(new List<double>());
                        }

                        state = 2;
                        // Each row starts its column count again, so cells without an index number
                        // from 0.
                        col = -1;
                    }
                    if (reader.NodeType == XmlNodeType.EndElement && "Table".Equals(reader.Name))
                    {
                        state = 0;
                        // Stops at the end of the first Table; any later worksheets in the stream
                        // are ignored.
                        break;
                    }
                    continue;
                }

                if (state == 2)
                {
                    if (reader.NodeType == XmlNodeType.Element && "Cell".Equals(reader.Name))
                    {
                        if (reader.HasAttributes && reader.GetAttribute("ss:Index") != null)
                        {
                            col = int.Parse(reader.GetAttribute("ss:Index")) - 1;
                        }
                        else
                        {
                            col++;
                        }

                        state = 3;
                    }

                    if (reader.NodeType == XmlNodeType.EndElement && "Row".Equals(reader.Name))
                    {
                        // Back to looking for the next Row inside the table.
                        state = 1;
                    }
                    continue;
                }

                if (state == 3)
                {
                    if (reader.NodeType == XmlNodeType.EndElement && "Cell".Equals(reader.Name))
                    {
                        // A cell's end returns to state 2 so the next Cell in the row can be read.
                        state = 2;
                    }

                    if (reader.NodeType == XmlNodeType.Element && "Data".Equals(reader.Name))
                    {
                        // Moves onto the Data element's text node, whose Value is the cell text.
                        reader.Read();

                        // Cell text is sorted by position. The top-left cell is ignored, row 0
                        // gives column labels, column 0 gives row labels, and the rest are
                        // numbers.
                        if (row == 0 && col > 0)
                        {
                            columns.Add(reader.Value);
                        }

                        if (col == 0 && row > 0)
                        {
                            rows.Add(reader.Value);
                        }

                        if (col > 0 && row > 0)
                        {
                            // Pads the row with NaN up to the target column, so skipped cells read
                            // as NaN. For col 6 the row grows to six entries and index 5 is then
                            // overwritten.
                            while (col > matrix[row - 1].Count)
                            {
                                matrix[row - 1].Add(Double.NaN);
                            }
                            // Body cells must hold numbers in invariant-culture form; any other
                            // text makes Double.Parse throw.
                            matrix[row - 1][col - 1] = Double.Parse(reader.Value, System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                    continue;
                }
            }

            // rows is still null when the stream had no Table element, and then nothing is
            // changed.
            if (rows == null)
                return;

            // The array is sized by the number of labels, not by the widest data row. Columns
            // beyond the header labels are dropped, and short rows are filled with NaN.
            int rowCount = rows.Count;
            int colCount = columns.Count;

            LinearScale scale = ValueScale as LinearScale;

            double[,] array = new double[rowCount, colCount];
            double minValue = Double.PositiveInfinity;
            double maxValue = Double.NegativeInfinity;
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    array[r, c] = c < matrix[r].Count ? matrix[r][c] : Double.NaN;
                    if (Double.IsNaN(array[r, c]))
                        continue;
                    // NaN cells are skipped, so the bounds cover only real numbers.
                    minValue = Math.Min(minValue, array[r, c]);
                    maxValue = Math.Max(maxValue, array[r, c]);
                }
            }

            // The pasted range becomes the scale's bounds only when ValueScale is a LinearScale;
            // any other scale keeps its bounds.
            if (scale != null)
            {
                scale.MinimumValue = minValue;
                scale.MaximumValue = maxValue;
            }

            // Each assignment goes through OnPropertyChanged and queues a redraw. The formats and
            // the member path are cleared so the new plain labels and the double[,] are used as
            // they are.
            ColumnsSource = columns;
            ColumnFormat = null;
            RowsSource = rows;
            RowFormat = null;
            ItemsSource = array;
            ValueMemberPath = null;
        }

        #endregion

        #region State management

        /// <summary>
        /// Occurs when the Control receives focus.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            // Visual states for focus; the base handlers still run afterwards.
            VisualStateManager.GoToState(this, FocusedVisualStateName, true);
            base.OnGotFocus(e);
        }

        /// <summary>
        /// Occurs when the Control loses focus.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            VisualStateManager.GoToState(this, UnfocusedVisualStateName, true);
            base.OnLostFocus(e);
        }

        /// <summary>
        /// Occurs when the mouse enters the Control.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnMouseEnter(MouseEventArgs e)
        {
            // Takes focus on hover so Ctrl+C and Ctrl+V reach OnKeyDown without a click.
            Focus();
            VisualStateManager.GoToState(this, MouseOverVisualStateName, true);
            // Positions are taken relative to gridCanvas because Pick maps them against that
            // canvas's size.
            mouseOver = Pick(e.GetPosition(gridCanvas));
            if (mouseOver != null)
            {
                this.OnItemMouseEnter(mouseOver);
                popup.DataContext = mouseOver.Item;
                // Popup offsets are relative to content and lie 10 pixels right of and below the
                // cursor. It opens only if ItemToolTip produced a child.
                popup.Placement = PlacementMode.Relative;
                popup.HorizontalOffset = e.GetPosition(content).X + 10;
                popup.VerticalOffset = e.GetPosition(content).Y + 10;
                popup.IsOpen = popup.Child != null;
            }
            // Runs even when no cell is hit, so a stale highlight is hidden.
            RefreshHighlight();
            base.OnMouseEnter(e);
        }

        /// <summary>
        /// Occurs when the mouse leaves the Control.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            VisualStateManager.GoToState(this, NormalVisualStateName, true);
            // Raises ItemMouseLeave only if a cell was hovered, then closes the popup and clears
            // the hover state.
            if (mouseOver != null)
            {
                OnItemMouseLeave(mouseOver);
                popup.IsOpen = false;
                popup.DataContext = null;
                mouseOver = null;
            }
            RefreshHighlight();
            base.OnMouseLeave(e);
        }
        #endregion // State Management

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // The cell event is raised before any drag starts, using the cell found by the last
            // enter or move.
            if (mouseOver != null)
            {
                OnItemMouseLeftButtonDown(mouseOver);
            }
            // A drag starts only when the press lies inside Viewport and mouse capture succeeds.
            // Capture keeps move and up events coming when the pointer leaves the control.
            if (Viewport.Contains(e.GetPosition(this)) && CaptureMouse())
            {
                mouseMode = MouseMode.Drag;
                mouseAnchor = e.GetPosition(gridCanvas);
                // Zero-size rectangle rather than Empty, so dragPath is shown from the first
                // press.
                DragRect = new Rect(mouseAnchor, mouseAnchor);
            }
            base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Recomputes the hovered cell on every move and, when it differs, raises leave for the
            // old cell and enter for the new one.
            MouseOverEventArgs newMouseOver = Pick(e.GetPosition(gridCanvas));
            if (newMouseOver != mouseOver)
            {
                if (mouseOver != null)
                {
                    OnItemMouseLeave(mouseOver);
                    // The popup closes only when the pointer moves off every cell; between cells
                    // it stays open and only its DataContext changes.
                    if (newMouseOver == null)
                    {
                        popup.IsOpen = false;
                        popup.DataContext = null;
                    }
                }

                mouseOver = newMouseOver;

                if (mouseOver != null)
                {
                    OnItemMouseEnter(mouseOver);
                    popup.DataContext = mouseOver.Item;
                }

                // The highlight is rebuilt only when the hovered cell changes.
                RefreshHighlight();
            }

            if (mouseOver != null)
            {
                // Raised on every move over a cell, after any enter event, and the popup follows
                // the cursor.
                OnItemMouseMove(mouseOver);
                popup.HorizontalOffset = e.GetPosition(content).X + 10;
                popup.VerticalOffset = e.GetPosition(content).Y + 10;
                popup.IsOpen = popup.Child != null;
            }

            if (mouseMode == MouseMode.Drag)
            {
                // Rect built from two points normalises itself, so dragging up or to the left
                // still gives a positive size.
                DragRect = new Rect(mouseAnchor, e.GetPosition(gridCanvas));
            }

            base.OnMouseMove(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (mouseOver != null)
            {
                OnItemMouseLeftButtonUp(mouseOver);
            }
            // Ends the drag: releases capture and sets DragRect to Empty, which hides dragPath.
            if (mouseMode == MouseMode.Drag)
            {
                ReleaseMouseCapture();
                DragRect = Rect.Empty;
                mouseMode = MouseMode.None;
            }
            base.OnMouseLeftButtonUp(e);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.C:
                    // Either Ctrl key counts; the key is marked handled so no other handler reacts
                    // to it.
                    if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
                    {
                        Copy();
                        e.Handled = true;
                    }
                    break;
                case Key.V:
                    if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
                    {
                        Paste();
                        e.Handled = true;
                    }
                    break;
                case Key.Escape:
                    break;
                case Key.ImeConvert:
                    break;
                case Key.ImeNonConvert:
                    break;
                case Key.ImeAccept:
                    break;
                case Key.ImeModeChange:
                    break;
                case Key.Space:
                    break;
                case Key.PageUp:
                    break;
                case Key.PageDown:
                    break;
                case Key.End:
                    break;
                case Key.Home:
                    break;
                case Key.Left:
                    break;
                case Key.Up:
                    break;
                case Key.Right:
                    break;
                case Key.Down:
                    break;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Maps a gridCanvas position to a cell in proportion to the canvas size. For example, with
        /// 4 rows, a 200-pixel height and y = 130, the row is floor(4 × 130 / 200) = 2. Returns
        /// null when ItemsSource is not an Array or the position falls outside the cells.
        /// </summary>
        private MouseOverEventArgs Pick(Point position)
        {
            Array array = ItemsSource as Array;
            if (array != null)
            {
                int rowCount = array.GetLength(0);
                int colCount = array.GetLength(1);

                int row = (int)Math.Floor(rowCount * position.Y / gridCanvas.Height);
                int col = (int)Math.Floor(colCount * position.X / gridCanvas.Width);

                // Positions left of or above the canvas give negative indexes and positions past
                // its far edges give the count or more; both are rejected here.
                if (row < 0 || row >= rowCount || col < 0 || col >= colCount)
                {
                    return null;
                }

                object item = array.GetValue(row, col);
                return new MouseOverEventArgs()
                {
                    Row = row,
                    Column = col,
                    Item = item
                };
            }
            return null;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged first and then updates the visuals for the named property. Names
        /// without a case throw ArgumentException, so every dependency property added to this class
        /// needs a case here.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs ea)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, ea);
            }

            switch (ea.PropertyName)
            {
                case ViewportPropertyName:
                    // With an Empty Viewport, gridCanvas keeps its last size and position, but the
                    // cached viewport becomes Empty and Refresh clears the image.
                    if (Viewport.IsEmpty == false)
                    {
                        gridCanvas.Width = Viewport.Width;
                        gridCanvas.Height = Viewport.Height;
                        Canvas.SetLeft(gridCanvas, Viewport.Left);
                        Canvas.SetTop(gridCanvas, Viewport.Top);
                    }

                    // The field is updated before the refresh calls so the deferred pass reads the
                    // new value.
                    this.viewport = Viewport;
                    RefreshGrid();
                    RefreshHeatmap();
                    break;
                case ValueScalePropertyName:
                {
                    // The cast holds because the ValueScale callback always builds a
                    // PropertyChangedEventArgs<Scale>.
                    PropertyChangedEventArgs<Scale> e = (PropertyChangedEventArgs<Scale>)ea;
                    if (e.OldValue != null)
                    {
                        // The old scale is released and unsubscribed before the new one is
                        // registered, so changes to a replaced scale no longer redraw this
                        // control.
                        e.OldValue.DeregisterScaleable(this);
                        e.OldValue.PropertyChanged -= OnScalePropertyChanged;
                    }

                    if (e.NewValue != null)
                    {
                        e.NewValue.RegisterScaleable(this);
                        e.NewValue.PropertyChanged += OnScalePropertyChanged;
                    }
                    // Palette colours come from the scale, so they are rebuilt on the next
                    // repaint.
                    _palette = null;
                    RefreshHeatmap();
                }
                    break;
                case WindowPropertyName:
                    this.window = Window;
                    break;
                case DragRectPropertyName:
                    RefreshDrag();
                    break;
                case PreviewRectPropertyName:
                    RefreshPreview();
                    break;
                case RowsSourcePropertyName:
                    RefreshGrid();
                    break;
                case RowFormatPropertyName:
                    // The formatter is updated before the grid refresh is queued, so the next grid
                    // pass uses the new format.
                    rowFormatter.FormatString = this.RowFormat;
                    RefreshGrid();
                    break;
                case ColumnsSourcePropertyName:
                    RefreshGrid();
                    break;
                case ColumnFormatPropertyName:
                    columnFormatter.FormatString = this.ColumnFormat;
                    RefreshGrid();
                    break;
                case TextWidthPropertyName:
                    // The margin size changed, so Viewport is recomputed; that triggers the
                    // refreshes.
                    Layout();
                    break;
                case ItemFormatPropertyName:
                    itemFormatter.FormatString = this.ItemFormat;
                    RefreshHeatmap();
                    break;
                case ItemsSourcePropertyName:
                case ValueMemberPathPropertyName:
                case DisplayModePropertyName:
                    RefreshHeatmap();
                    break;
                case ItemToolTipPropertyName:
                    // Each change loads a new visual tree from the template; content that is not a
                    // UIElement leaves the popup without a child.
                    this.popup.Child = ItemToolTip == null ? null : ItemToolTip.LoadContent() as UIElement;
                    break;
                case GridDisplayModePropertyName:
                    RefreshGridDisplayMode();
                    break;
                // These properties act through bindings set in the constructor or on label blocks,
                // so they only need a case to avoid the default throw.
                case DragStylePropertyName:
                case PreviewStylePropertyName:
                case HighlightStylePropertyName:
                case StrokePropertyName:
                case StrokeThicknessPropertyName:
                case TextAlignmentPropertyName:
                    break;
                default:
                    throw new ArgumentException("Not Supported", ea.PropertyName);
            }
        }

        /// <summary>
        /// Any property change on the scale can change colours or scaling, so the palette is
        /// dropped and the cells are repainted.
        /// </summary>
        private void OnScalePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _palette = null;
            RefreshHeatmap();
        }

        #endregion

        #region Update

        /// <summary>
        /// Shades everything except PreviewRect. The group holds a rectangle 8 pixels larger than
        /// the cell area on every side and the preview rectangle; under GeometryGroup's default
        /// EvenOdd fill rule the area inside both is left unfilled. The overhang is clipped by
        /// gridCanvas.
        /// </summary>
        private void RefreshPreview()
        {
            // The group is created once, and its two children are replaced on each update.
            GeometryGroup group = previewPath.Data as GeometryGroup;
            if (group == null)
            {
                group = new GeometryGroup();
                group.Children.Add(new RectangleGeometry());
                group.Children.Add(new RectangleGeometry());
                previewPath.Data = group;
            }
            Rect rect = PreviewRect;
            if (rect.IsEmpty)
            {
                previewPath.Visibility = Visibility.Collapsed;
                return;
            }
            group.Children[0] = new RectangleGeometry()
                                    {
                                        Rect = new Rect(-8, -8, Viewport.Width + 16, Viewport.Height + 16)
                                    };
            group.Children[1] = new RectangleGeometry()
            {
                Rect = PreviewRect
            };
            previewPath.Visibility = Visibility.Visible;
        }

        private void RefreshDrag()
        {
            // An Empty DragRect hides the path; otherwise it shows a rectangle matching DragRect
            // in gridCanvas coordinates.
            if (DragRect.IsEmpty)
            {
                dragPath.Visibility = Visibility.Collapsed;
                return;
            }
            dragPath.Data = new RectangleGeometry()
            {
                Rect = DragRect
            };
            dragPath.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Marks the hovered cell's label bands: one in the left margin, spanning the row's height
        /// from x = 1 to Viewport.Left, and one in the top margin, spanning the column's width with
        /// height TextWidth − 1. With Viewport (32, 32, 400, 200) and 4 columns, column 1 spans x =
        /// 132 to 232.
        /// </summary>
        private void RefreshHighlight()
        {
            if (mouseOver == null)
            {
                highlightPath.Visibility = Visibility.Collapsed;
                return;
            }

            Array array = ItemsSource as Array;

            int row = mouseOver.Row;
            int rowCount = array.GetLength(0);
            int col = mouseOver.Column;
            int colCount = array.GetLength(1);

            // Cell edges are computed in content coordinates, because highlightPath is a child of
            // content rather than gridCanvas.
            double x = Viewport.Left + ((double)col * Viewport.Width / colCount);
            double u = Viewport.Left + ((double)(col + 1) * Viewport.Width / colCount);
            double y = Viewport.Top + ((double)row * Viewport.Height / rowCount);
            double v = Viewport.Top + ((double)(row + 1) * Viewport.Height / rowCount);

            GeometryGroup group = new GeometryGroup();
            group.Children.Add(new RectangleGeometry()
            {
                Rect = new Rect(1, y, Viewport.Left - 1, v - y)
            });
            group.Children.Add(new RectangleGeometry()
            {
                Rect = new Rect(x, 0, u - x, TextWidth - 1)
            });

            highlightPath.Data = group;
            highlightPath.Visibility = Visibility.Visible;
        }

        private void RefreshGrid()
        {
            // Marks only the grid as stale; the heatmap pixels are kept unless their own flag is
            // set.
            refreshGridPending = true;
            Refresh();
        }

        private void RefreshGridDisplayMode()
        {
            switch (GridDisplayMode)
            {
                case GridDisplayMode.None:
                    // None hides the grid lines; Before sets ZIndex 2 to draw them above the cell
                    // canvas; Behind sets ZIndex 0, where child order keeps them under it.
                    gridPath.Visibility = Visibility.Hidden;
                    break;
                case GridDisplayMode.Before:
                    gridPath.Visibility = Visibility.Visible;
                    Panel.SetZIndex(gridPath, 2);
                    break;
                case GridDisplayMode.Behind:
                    gridPath.Visibility = Visibility.Visible;
                    Panel.SetZIndex(gridPath, 0);
                    break;
                default:
                    break;
            }
        }

        private void RefreshHeatmap()
        {
            // Marks the cell pixels as stale and queues the shared deferred refresh.
            refreshHeatmapPending = true;
            Refresh();
        }

        /// <summary>
        /// True while a dispatcher callback for Refresh is queued; further requests return without
        /// queuing another.
        /// </summary>
        private bool refreshDeferred;
        private bool refreshGridPending = false;

        /// <summary>
        /// Reserves TextWidth on the left and top for labels. A 300×200 content area with TextWidth
        /// 32 gives Viewport (32, 32, 268, 168). If either remaining size is 0, Viewport becomes
        /// Empty.
        /// </summary>
        private void Layout()
        {
            double viewportWidth = Math.Max(0, content.ActualWidth - TextWidth);
            double viewportHeight = Math.Max(0, content.ActualHeight - TextWidth);

            Viewport = (viewportWidth * viewportHeight > 0) ? new Rect(TextWidth, TextWidth, viewportWidth, viewportHeight) : Rect.Empty;
        }

        /// <summary>
        /// Supplies no values to the scale; it returns null.
        /// </summary>
        public Infragistics.Common.DataSource.FastDoubleColumn ScaleableValues(IScale scale)
        {
            return null;
        }

        /// <summary>
        /// Clears the palette and queues a refresh. The bitmap is repainted only if
        /// refreshHeatmapPending is already set when the queued pass runs.
        /// </summary>
        public void ScaleChanged(IScale scale)
        {
            _palette = null;

            Refresh();
        }

        /// <summary>
        /// A normal call only queues one dispatcher callback, which later calls back with immediate
        /// set to true. That pass then repaints the cells and rebuilds the grid, each only if its
        /// pending flag is set.
        /// </summary>
        private void Refresh(bool immediate = false)
        {
            if (immediate == false)
            {
                if (this.refreshDeferred == false)
                {
                    this.refreshDeferred = true;
                    this.Dispatcher.BeginInvoke(new Action(() => { Refresh(true); }));
                }
                return;
            }

            // Cleared first, so changes made during this pass can queue another one.
            refreshDeferred = false;

            // If the view port isn't defined or there is
            // no data to render we're done.
            if (this.viewport.IsEmpty || this.ValueScale == null || this.ItemsSource as Array == null)
            {
                // Without a viewport, a scale or an Array there is nothing to draw, so the image
                // is removed. The pending flags stay set, so the next complete pass draws
                // everything.
                this.imageBrush.ImageSource = null;
                return;
            }

            Scale scale = this.ValueScale;
            Property property = this.ValueMemberPath != null ? new Property() { PropertyPath = this.ValueMemberPath } : null;

            Array array = this.ItemsSource as Array;

            int rowCount = array.GetLength(0);
            int colCount = array.GetLength(1);
            // Null unless the data is exactly double[,]; it is read only when ValueMemberPath is
            // null.
            double[,] m = this.ItemsSource as double[,];

            {
                if (refreshHeatmapPending)
                {
                    // To save time we're going to cache a set of SolidBrushes that 
                    // represent the color for each possible scaled value.  Resolution
                    // is 255.
                    if (_palette == null)
                    {
                        _palette = new System.Drawing.SolidBrush[255];
                        for (int i = 0; i < 255; ++i)
                        {
                            // Entry i stands for scaled value i / 254, so entry 0 is 0.0, entry
                            // 127 is 0.5 and entry 254 is 1.0.
                            double value = i / 254.0;
                            Color color = scale.GetColor(value);
                            _palette[i] = color.ToDrawingBrush();
                        }
                    }

                    // With the Rows flag the bitmap is one pixel per column across, otherwise the
                    // viewport width rounded down; for example, 268.6 becomes 268. Columns does
                    // the same for height.
                    double viewportWidth = ((DisplayMode & DisplayMode.Rows) == DisplayMode.Rows) ? colCount : Math.Floor(this.viewport.Width);
                    double viewportHeight = ((DisplayMode & DisplayMode.Columns) == DisplayMode.Columns) ? rowCount : Math.Floor(this.viewport.Height);

                    WriteableBitmap wb = this.imageBrush.ImageSource as WriteableBitmap;

                    // The existing bitmap is reused when its pixel size matches. Otherwise a new
                    // premultiplied BGRA bitmap is created and assigned to the brush.
                    if (wb == null || wb.PixelWidth != viewportWidth || wb.PixelHeight != viewportHeight)
                    {
                        wb = new WriteableBitmap((int)viewportWidth, (int)viewportHeight, 96, 96, PixelFormats.Pbgra32, null);
                        imageBrush.ImageSource = wb;
                    }

                    // Locks the back buffer and wraps it in a GDI+ bitmap that shares the same
                    // memory and stride. Drawing therefore writes the WPF pixels directly, and
                    // Format32bppPArgb matches the Pbgra32 layout.
                    wb.Lock();

                    System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(
                      (int)viewportWidth,
                      (int)viewportHeight,
                      wb.BackBufferStride,
                      System.Drawing.Imaging.PixelFormat.Format32bppPArgb,
                      wb.BackBuffer);

                    System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap);
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighSpeed;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    // SourceCopy overwrites each pixel without blending, so nothing from the
                    // previous frame shows through.
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;

                    System.Drawing.StringFormat stringFormat = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.NoWrap);
                    // Colour for cells whose scaled value is NaN or outside 0 to 1.
                    System.Drawing.SolidBrush nullBrush = ValueScale.DefaultColor.ToDrawingBrush();

                    double x0 = 0.0;

                    for (int col = 0; col < colCount; col++)
                    {
                        double y0 = 0.0;
                        // Edges come from the cell index rather than a running width, so the
                        // columns tile the bitmap exactly. 268 pixels and 3 columns give edges at
                        // 89.33, 178.67 and 268.
                        double x1 = 0.0 + viewportWidth * (col + 1) / colCount;
                        for (int row = 0; row < rowCount; row++)
                        {
                            double y1 = 0.0 + viewportHeight * (row + 1) / rowCount;

                            // With a member path, the value read must be a boxed double for the
                            // cast to succeed; otherwise the double[,] is indexed directly.
                            double value = property != null ? (double)property.GetValue(array.GetValue(row, col)) : m[row, col];

                            double scaledValue = scale.GetScaledValue(value);

                            System.Drawing.SolidBrush brush = nullBrush;
                            if (double.IsNaN(scaledValue) == false && scaledValue >= 0.0 && scaledValue <= 1.0)
                            {
                                // Rounds onto the palette: a scaled value of 0.5 gives round(0.5 ×
                                // 254) = 127.
                                int index = (int)Math.Round(scaledValue * (_palette.Length - 1));
                                brush = _palette[index];
                            }

                            // Each rectangle is one pixel wider and taller than its cell, so
                            // fractional edges leave no unpainted gaps; the next cell overwrites
                            // the overlap.
                            graphics.FillRectangle(brush, (float)x0, (float)y0, (float)(x1 - x0 + 1), (float)(y1 - y0 + 1));

                            y0 = y1;
                        }
                        x0 = x1;
                    }


                    // Text is drawn only when ItemFormat is not blank. Anti-aliasing and
                    // SourceOver make the glyphs blend onto the cell colours instead of replacing
                    // them.
                    if (string.IsNullOrWhiteSpace(itemFormatter.FormatString) == false)
                    {
                        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

                        x0 = 0.0;
                        System.Drawing.SolidBrush foreBrush = new System.Drawing.SolidBrush(System.Drawing.Color.Black);
                        // Font and text brush are created for this pass only and disposed after
                        // the text loop.
                        System.Drawing.Font font = new System.Drawing.Font("Arial", 8);

                        for (int col = 0; col < colCount; col++)
                        {
                            double y0 = 0.0;
                            double x1 = 0.0 + viewportWidth * (col + 1) / colCount;
                            for (int row = 0; row < rowCount; row++)
                            {
                                double y1 = 0.0 + viewportHeight * (row + 1) / rowCount;

                                object item = array.GetValue(row, col);

                                // Each element is formatted as it is stored in the array, even
                                // when a member path is used for the colour value.
                                string result = itemFormatter.Format(item);
                                System.Drawing.RectangleF rectangle = new System.Drawing.RectangleF((float)x0, (float)y0, (float)(x1 - x0), (float)(y1 - y0));
                                graphics.DrawString(result, font, foreBrush, rectangle, stringFormat);

                                y0 = y1;
                            }
                            x0 = x1;
                        }

                        font.Dispose();
                        foreBrush.Dispose();
                    }

                    // GDI+ objects are disposed before Unlock, while the buffer they write into is
                    // still locked. AddDirtyRect marks the whole bitmap so WPF re-renders it.
                    graphics.Dispose();
                    stringFormat.Dispose();
                    nullBrush.Dispose();
                    bitmap.Dispose();
                    wb.AddDirtyRect(new Int32Rect(0, 0, (int)viewportWidth, (int)viewportHeight));
                    wb.Unlock();
                    // Cleared only after a full repaint; the early return above leaves it set.
                    refreshHeatmapPending = false;
                }

                if (refreshGridPending)
                {
                    // Height 16 is the least spacing, in pixels, between grid lines and between
                    // labels.
                    double width = TextWidth;
                    double height = 16;

                    // Step counts thin out lines and labels when cells are smaller than 16 pixels.
                    // For example, 100 rows in 200 pixels give ceil(16 × 100 / 200) = 8, so every
                    // eighth row gets a line and a label.
                    int stepRows = Math.Max(1, (int)Math.Ceiling(height * rowCount / viewport.Height));
                    int stepCols = Math.Max(1, (int)Math.Ceiling(height * colCount / viewport.Width));

                    // New label blocks take TextWidth as it is during the pass that creates them;
                    // pooled blocks keep that width when reused.
                    Func<TextBlock> textblockInitialise = () =>
                                                              {
                                                                  TextBlock textBlock = new TextBlock();
                                                                  textBlock.SetBinding(TextBlock.TextAlignmentProperty, new Binding(TextAlignmentPropertyName) { Source = this });
                                                                  textBlock.Width = width;
                                                                  content.Children.Add(textBlock);
                                                                  return textBlock;
                                                              };

                    Action<TextBlock> textBlockDestroy = t =>
                                                             {
                                                                 content.Children.Remove(t);
                                                             };

                    GeometryGroup geometryGroup = new GeometryGroup();

                    // One horizontal line at the top of each stepped row, across the full viewport
                    // width; no line is drawn along the bottom edge.
                    for (int row = 0; row < rowCount; row += stepRows)
                    {
                        double y = viewport.Top + viewport.Height * row / rowCount;

                        geometryGroup.Children.Add(new LineGeometry()
                        {
                            StartPoint = new Point(viewport.Left, y),
                            EndPoint = new Point(viewport.Right, y)
                        });
                    }

                    // One vertical line at the left of each stepped column, over the full viewport
                    // height; no line is drawn along the right edge.
                    for (int col = 0; col < colCount; col += stepCols)
                    {
                        double x = viewport.Left + viewport.Width * col / colCount;

                        geometryGroup.Children.Add(new LineGeometry()
                        {
                            StartPoint = new Point(x, viewport.Top),
                            EndPoint = new Point(x, viewport.Bottom)
                        });
                    }

                    gridPath.Data = geometryGroup;

                    // Start must come before the Get calls and Stop after them, so labels left
                    // over from a pass that needed more are removed.
                    textBlockCache.Start();

                    if (this.RowsSource as IList != null)
                    {
                        IList rows = this.RowsSource as IList;

                        // Labels stop at whichever is shorter, the data rows or the label list, so
                        // extra labels are never drawn.
                        int end = Math.Min(rowCount, rows.Count);

                        for (int row = 0; row < end; row += stepRows)
                        {
                            // Centres each label in its stepped band. With step 8, 100 rows,
                            // height 200 and top 32, row 0's label centre is 32 + 200 × 4 / 100 =
                            // 40.
                            double y = viewport.Top + viewport.Height * (row + 0.5 * stepRows) / rowCount;
                            TextBlock textBlock = textBlockCache.Get(textblockInitialise);
                            textBlock.Text = rowFormatter.Format(rows[row]);
                            // A pooled block may have been a rotated column label in the last
                            // pass, so its rotation is removed.
                            textBlock.RenderTransform = null;
                            textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                            // Row labels sit at the left edge, inside the TextWidth margin,
                            // centred vertically on their band.
                            Canvas.SetLeft(textBlock, 0);
                            Canvas.SetTop(textBlock, y - 0.5 * textBlock.DesiredSize.Height);
                        }
                    }

                    if (this.ColumnsSource as IList != null)
                    {
                        IList columns = this.ColumnsSource as IList;

                        int end = Math.Min(colCount, columns.Count);

                        for (int col = 0; col < end; col += stepCols)
                        {
                            double x = viewport.Left + viewport.Width * (col + 0.5 * stepCols) / colCount;
                            TextBlock textBlock = textBlockCache.Get(textblockInitialise);
                            textBlock.Text = columnFormatter.Format(columns[col]);
                            // Measured before rotation, so DesiredSize.Height is the text's
                            // thickness across the column.
                            textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                            // A 90-degree clockwise turn about the top-left corner makes the text
                            // run downward and places the block's thickness to the left of its
                            // Left position. Adding half the height then centres the label on x.
                            textBlock.RenderTransform = new RotateTransform(90, 0, 0);
                            Canvas.SetTop(textBlock, 0);
                            Canvas.SetLeft(textBlock, x + 0.5 * textBlock.DesiredSize.Height);
                        }
                    }

                    // Destroys the labels that were not used in this pass.
                    textBlockCache.Stop(textBlockDestroy);

                    // Cleared only after the lines and labels are rebuilt, so a pass that returns
                    // early keeps the grid pending.
                    refreshGridPending = false;
                }
            }
        }
        #endregion
    }
}
