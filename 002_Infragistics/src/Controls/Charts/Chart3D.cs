/*
 * Renders a 3D chart as a WPF control. A Viewport3D holds lights and a chart model whose transform
 * centres, scales and rotates a unit cube, while 2D canvases below and above it carry projected
 * axis lines, gridlines, labels and titles. Dependency property callbacks route changes into
 * OnPropertyChanged, which calls the refresh methods. The camera and transform refreshes both end
 * in refreshAxes, which rebuilds the 2D overlay from the current projection. ActualAspect must be
 * refreshed before the camera and transform because both read it. Mouse drags and arrow keys
 * accumulate a quaternion and push it through Rotation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using Infragistics.Common;
using Infragistics.Common.Util;
using Infragistics.Common.DataSource;

namespace Infragistics.Controls.Charts
{
	/// <summary>
	/// The three state groups are independent: hover follows mouse enter and leave, dragging
	/// follows the trackball handlers, focus follows focus events, and the constructor puts each
	/// group into its starting state without transitions.
	/// </summary>
	[TemplateVisualState(GroupName = "CommonStates", Name = NormalStateName)]
	[TemplateVisualState(GroupName = "CommonStates", Name = MouseOverStateName)]
	[TemplateVisualState(GroupName = "DraggingStates", Name = IdleStateName)]
	[TemplateVisualState(GroupName = "DraggingStates", Name = DraggingStateName)]
	[TemplateVisualState(GroupName = "FocusStates", Name = FocusedStateName)]
	[TemplateVisualState(GroupName = "FocusStates", Name = UnfocusedStateName)]

	public class Chart3D : Control, INotifyPropertyChanged
	{
		#region Private

		/// <summary>
		/// Holds a ray as an origin and a direction; Intersection is the only code here that reads
		/// it.
		/// </summary>
		private class Ray3D
		{
			public Ray3D( Point3D origin, Vector3D direction )
			{
				this.Origin = origin;
				this.Direction = direction;
			}

			public Point3D Origin { get; private set; }
			public Vector3D Direction { get; private set; }
		}

		/// <summary>
		/// Stores a plane as normal·x = Constant, with Constant computed once from a point on the
		/// plane, so a ray can be tested against it without keeping that point. Example: origin (0,
		/// 0, 2) and normal (0, 0, 1) give Constant 2, the plane z = 2.
		/// </summary>
		private class Plane3D
		{
			public Plane3D( Point3D origin, Vector3D normal )
			{
				this.Normal = normal;
				this.Constant = Vector3D.DotProduct( normal, new Vector3D( origin.X, origin.Y, origin.Z ) );
			}

			public Vector3D Normal { get; private set; }
			public double Constant { get; private set; }
		}

		#endregion // Private

		#region Base Class Overrides

		#region ContentPresenter
		/// <summary>
		/// Gets the ContentPresenter for this Chart3D
		/// </summary>
		protected ContentPresenter ContentPresenter
		{
			get
			{
				return this._contentPresenter;
			}
			// Detaches the chart content from the old presenter before attaching it to the new
			// one, because a WPF element can have only one visual parent and the same Grid is
			// reused across template applications.
			private set
			{
				if ( null != this.ContentPresenter )
				{
					this.ContentPresenter.Content = null;
				}
				this._contentPresenter = value;
				if ( null != this.ContentPresenter )
				{
					this.ContentPresenter.Content = this.content;
				}
			}
		}

		private ContentPresenter _contentPresenter;

		private const string ContentPresenterElementName = "ContentPresenter";

		#endregion // ContentPresenter

		#region OnApplyTemplate
		/// <summary>
		/// Performs application of the control <see cref="Control.Template"/>
		/// template element.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// The template must contain a ContentPresenter named by ContentPresenterElementName;
			// when it is missing the value is null, the Grid is only detached and nothing of the
			// chart is shown.
			this.ContentPresenter = this.GetTemplateChild( Chart3D.ContentPresenterElementName ) as ContentPresenter;
		}

		#endregion // OnApplyTemplate

		#region OnGotFocus

		/// <summary>
		/// Invoked when the <see cref="E:System.Windows.UIElement.GotFocus"></see> event is raised.
		/// </summary>
		/// <param name="e">The <see cref="T:System.Windows.RoutedEventArgs"></see> that contains the event data.</param>
		protected override void OnGotFocus( RoutedEventArgs e )
		{
			base.OnGotFocus( e );

			VisualStateManager.GoToState( this, FocusedStateName, true );
		}

		#endregion // OnGotFocus

		#region OnLostFocus

		/// <summary>
		/// Invoked when the <see cref="E:System.Windows.UIElement.LostFocus"></see> event is raised.
		/// </summary>
		/// <param name="e">The <see cref="T:System.Windows.RoutedEventArgs"></see> that contains the event data.</param>
		protected override void OnLostFocus( RoutedEventArgs e )
		{
			base.OnLostFocus( e );

			VisualStateManager.GoToState( this, UnfocusedStateName, true );
		}

		#endregion // OnLostFocus

		#region OnMouseEnter
		/// <summary>
		/// Invoked when an unhandled <see cref="E:System.Windows.Controls.Control.MouseEnter"></see> routed event reaches an element in its route that is derived from this class. Implement this method to add class handling for this event.
		/// </summary>
		/// <param name="e">The <see cref="T:System.Windows.Input.MouseEventArgs"></see> that contains the event data. The event data reports that the mouse pointer moved into this control.</param>
		protected override void OnMouseEnter( MouseEventArgs e )
		{
			base.OnMouseEnter( e );

			VisualStateManager.GoToState( this, MouseOverStateName, true );
		}
		#endregion // OnMouseEnter

		#region OnMouseLeave
		/// <summary>
		/// Invoked when an unhandled <see cref="E:System.Windows.Controls.Control.MouseLeave"></see> routed event reaches an element in its route that is derived from this class. Implement this method to add class handling for this event.
		/// </summary>
		/// <param name="e">The <see cref="T:System.Windows.Input.MouseEventArgs"></see> that contains the event data.</param>
		protected override void OnMouseLeave( MouseEventArgs e )
		{
			base.OnMouseLeave( e );
			// Returning to Normal here does not end a drag; dragging lives in its own state group.
			VisualStateManager.GoToState( this, NormalStateName, true );
		}
		#endregion // OnMouseLeave

		#region OnMouseLeftButtonDown
		/// <summary>
		/// Invoked when an unhandled <see cref="E:System.Windows.Controls.Control.MouseLeftButtonDown"></see> routed event reaches an element in its route that is derived from this class. Implement this method to add class handling for this event.
		/// </summary>
		/// <param name="ea">The <see cref="T:System.Windows.Input.MouseButtonEventArgs"></see> that contains the event data. The event data reports that the left mouse button was pressed.</param>
		protected override void OnMouseLeftButtonDown( MouseButtonEventArgs ea )
		{
			// Focus is taken first so that the arrow keys handled in OnKeyDown reach the chart
			// after a click.
			this.Focus();

			// intercept mousedown for series picking
			Point3D hitPoint;
			// Series picking runs before the trackball and fires only when pick reports a hit and
			// a handler is attached; the trackball starts only if ea is still unhandled
			// afterwards.
			if (this.pick( out hitPoint, ea.GetPosition( this.viewport3D ) ) && SeriesMouseDown != null)
			{
				SeriesMouseDown( this, new Chart3DMouseButtonEventArgs( ea, hitPoint) );
			}

			// additional handled check allows user's handlers to take precedence
			if (!ea.Handled)
			{
				// Convert to previous trackball coordinates
				var p = ea.GetPosition( this.viewport3D );
				// Maps the pointer to [-1, 1] on both axes, with the viewport centre at 0 and v
				// growing upward; in an 800×400 viewport a click at (600, 100) gives u = 0.5 and v
				// = 0.5. When width and height differ, the trackball disc is an ellipse in pixels.
				var u = (2 * p.X - this.viewport3D.ActualWidth) / this.viewport3D.ActualWidth;
				var v = -(2 * p.Y - this.viewport3D.ActualHeight) / this.viewport3D.ActualHeight;

				// determine if point is inside previously defined trackball-sphere
				var d = u * u + v * v;
				// Capture is attempted only for points inside the unit disc; a corner click such
				// as u = v = 0.8 has d = 1.28 and neither captures nor rotates, and a failed
				// capture also leaves trackballing false.
				this.trackballing = d <= 1.0 && this.CaptureMouse();
				if (this.trackballing)
				{
					VisualStateManager.GoToState( this, DraggingStateName, true );
					// It's inside, compute Z and set P0  
					var w = Math.Sqrt( 1.0 - d );
					var h = MathUtil.Hypot( u, v, w );
					this.p0 = new Vector3D( u / h, v / h, w / h );

					// Marking the press handled keeps it from other handlers once a drag has
					// started.
					ea.Handled = true;
				}
			}

			base.OnMouseLeftButtonDown( ea );
		}
		#endregion // OnMouseLeftButtonDown

		#region OnMouseMove
		/// <summary>
		/// Called before the <see cref="E:System.Windows.UIElement.MouseMove"/> event occurs.
		/// </summary>
		/// <param name="ea">The data for the event.</param>
		protected override void OnMouseMove( MouseEventArgs ea )
		{
			// While dragging, each move maps the pointer to a sphere point p1 exactly as the press
			// did and rotates by the arc from p0 to p1; without a drag, moves go to series picking
			// instead.
			if (this.trackballing)
			{
				// Convert to new trackball coordinates
				var p = ea.GetPosition( this.viewport3D );
				var u = (2 * p.X - this.viewport3D.ActualWidth) / this.viewport3D.ActualWidth;
				var v = -(2 * p.Y - this.viewport3D.ActualHeight) / this.viewport3D.ActualHeight;

				// Determine if point inside new sphere
				var d = u * u + v * v;
				// Moves outside the disc are ignored and p0 keeps its last value, so the next move
				// back inside rotates from where the pointer left the sphere.
				if (d <= 1)
				{
					// Inside. Compute z, set P1
					var w = Math.Sqrt( 1.0 - d );
					var h = MathUtil.Hypot( u, v, w );
					var p1 = new Vector3D( u / h, v / h, w / h );

					// Compute transform axis and angle:
					var theta = Math.Acos( MathUtil.Clamp( Vector3D.DotProduct( this.p0, p1 ), -1.0, 1.0 ) );
					var axis = Vector3D.CrossProduct( this.p0, p1 );

					// exclude case where we need to divide by a 0 length practically impossible.
					if (axis.Length > 0.0)
					{
						axis.Normalize();
						// Rotate by axis and angle
						this.trackball = new Quaternion( axis, theta * 180.0 / Math.PI ) * this.trackball;

						this.Rotation = new QuaternionRotation3D( this.trackball );
					}

					// Set P0 = P1
					this.p0 = p1;
				}
			}
			else
			{
				// intercept mousemove for series picking
				Point3D point;
				// pick is evaluated only when a SeriesMouseMove handler is attached, so an idle
				// chart does no hit-testing on every move.
				if (this.SeriesMouseMove != null && this.pick( out point, ea.GetPosition( viewport3D ) ))
				{
					this.SeriesMouseMove( this, new Chart3DMouseEventArgs( ea, point ) );
				}
			}

			base.OnMouseMove( ea );
		}
		#endregion // OnMouseMove

		#region OnMouseLeftButtonUp
		/// <summary>
		/// Invoked when an unhandled <see cref="E:System.Windows.Controls.Control.MouseLeftButtonUp"></see> routed event reaches an element in its route that is derived from this class. Implement this method to add class handling for this event.
		/// </summary>
		/// <param name="ea">The <see cref="T:System.Windows.Input.MouseButtonEventArgs"></see> that contains the event data. The event data reports that the left mouse button was released.</param>
		protected override void OnMouseLeftButtonUp( MouseButtonEventArgs ea )
		{
			// Ends a drag started in OnMouseLeftButtonDown by clearing the flag, returning to Idle
			// and releasing capture; without a drag, pick runs and a release over the series is
			// reported through SeriesMouseUp.
			if(this.trackballing)
			{
				//reset trackballing
				this.trackballing = false;
				VisualStateManager.GoToState( this, IdleStateName, true );
				this.ReleaseMouseCapture();
				ea.Handled = true;
			}
			else if (this.SeriesMouseUp != null)
			{
				Point3D hitPoint;
				if (pick( out hitPoint, ea.GetPosition( viewport3D ) ))
				{
					this.SeriesMouseUp( this, new Chart3DMouseButtonEventArgs( ea, hitPoint ) );
				}
			}

			base.OnMouseLeftButtonUp( ea );
		}
		#endregion // OnMouseLeftButtonUp

		#region OnKeyDown
		/// <summary>
		/// Called before the <see cref="E:System.Windows.UIElement.KeyDown"/> event occurs.
		/// </summary>
		/// <param name="e">The data for the event.</param>
		protected override void OnKeyDown( KeyEventArgs e )
		{
			base.OnKeyDown( e );

			// The arrow keys act only when base handling left the event unhandled, and each press
			// turns the view by 5 degrees.
			if (!e.Handled)
			{
				const double step = 5.0;
				switch (e.Key)
				{
					case Key.Up:
						{
							// Up and Down multiply the X-axis step in front of the accumulated
							// rotation, so they tilt about the fixed horizontal axis of the view
							// whatever the current orientation. Up uses the negative angle.
							this.trackball = new Quaternion( new Vector3D( 1, 0, 0 ), -step ) * this.trackball;
							Rotation = new QuaternionRotation3D( this.trackball );
							e.Handled = true;
						}
						break;

					case Key.Down:
						{
							this.trackball = new Quaternion( new Vector3D( 1, 0, 0 ), step ) * this.trackball;
							Rotation = new QuaternionRotation3D( trackball );
							e.Handled = true;
						}
						break;

					case Key.Left:
						{
							// Left and Right multiply the Z-axis step behind the accumulated
							// rotation, so they spin the cube about its own Z axis, the direction
							// ValueAxis is drawn along, rather than about a fixed view axis.
							this.trackball = this.trackball * new Quaternion( new Vector3D( 0, 0, 1 ), step );
							Rotation = new QuaternionRotation3D( trackball );
							e.Handled = true;
						}
						break;

					case Key.Right:
						{
							this.trackball = this.trackball * new Quaternion( new Vector3D( 0, 0, 1 ), -step );
							Rotation = new QuaternionRotation3D( trackball );
							e.Handled = true;
						}
						break;
				}
			}
		}
		#endregion // OnKeyDown

		#region OnKeyUp
		/// <summary>
		/// Called before the <see cref="E:System.Windows.UIElement.KeyUp"/> event occurs.
		/// </summary>
		/// <param name="e">The data for the event.</param>
		protected override void OnKeyUp( KeyEventArgs e )
		{
			base.OnKeyUp( e );
		}
		#endregion // OnKeyUp

		#endregion // Base Class Overrides

		#region Events

		#region SeriesMouseDown
		/// <summary>
		/// Event allowing picking 
		/// </summary>
		public event EventHandler<Chart3DMouseButtonEventArgs> SeriesMouseDown;
		#endregion // SeriesMouseDown

		#region SeriesMouseMove
		/// <summary>
		/// Event allowing picking 
		/// </summary>
		public event EventHandler<Chart3DMouseEventArgs> SeriesMouseMove;
		#endregion // SeriesMouseMove

		#region SeriesMouseUp
		/// <summary>
		/// Event allowing picking 
		/// </summary>
		public event EventHandler<Chart3DMouseButtonEventArgs> SeriesMouseUp;
		#endregion // SeriesMouseUp

		#endregion // Events

		#region Constructor
		static Chart3D()
		{
			// Overriding the default style key lets a theme style for Chart3D supply the template,
			// including the ContentPresenter part that OnApplyTemplate looks up.
			DefaultStyleKeyProperty.OverrideMetadata( typeof( Chart3D ), new FrameworkPropertyMetadata( typeof( Chart3D ) ) );
		}

		/// <summary>
		/// Axis lines and gridlines are 2D paths in the underlay, beneath the 3D scene. Titles and
		/// labels are TextBlocks on the overlay, above it. refreshAxes replaces their geometry and
		/// children whenever the projection changes.
		/// </summary>
		private Path gridPath = new Path();
		private Path axesPath = new Path();
		/// <summary>
		/// This Grid is the whole visible content, and ClipToBounds keeps labels projected past the
		/// edges from drawing outside the control.
		/// </summary>
		private Grid content = new Grid() { ClipToBounds = true };
		private Canvas underlay = new Canvas();
		protected Viewport3D viewport3D = new Viewport3D();
		private Canvas overlay = new Canvas();

		/// <summary>
		/// refreshCamera uses these directions only when it must create a camera; its distance math
		/// assumes a view down −Z with Y up.
		/// </summary>
		private Vector3D lookDirection = new Vector3D( 0, 0, -1 );
		private Vector3D upDirection = new Vector3D( 0, 1, 0 );
		/// <summary>
		/// Accumulated user rotation; the default Quaternion is the identity. The mouse and key
		/// handlers build on this value and write their product to Rotation, and they never read
		/// Rotation back.
		/// </summary>
		private Quaternion trackball = new Quaternion();

		protected FastItemsSource fastItemsSource = new FastItemsSource();
		/// <summary>
		/// Starts as the unit cube, (1, 1, 1), until refreshActualAspect computes a value.
		/// </summary>
		private Vector3D actualAspect = new Vector3D( 1, 1, 1 );

		/// <summary>
		/// Initializes a new instance of the <see cref="Chart3D"/> class.
		/// </summary>
		public Chart3D()
		{
			// The lights sit beside chartModel in one group and not inside it, so they ignore the
			// chart transform and stay fixed relative to the camera while the cube turns.
			Model3DGroup topGroup = new Model3DGroup();

			// refreshLighting, called later in this constructor, overwrites both colours and the
			// light direction from Lighting and LightDirection.
			this.ambientLight = new AmbientLight() { Color = Color.FromArgb( 0, 0, 0, 0 ) };
			this.diffuseLight = new DirectionalLight() { Color = Colors.White, Direction = new Vector3D( -1, -1, -1 ) };

			var t3d = new Transform3DGroup();
			// The order of the three children matters. The −0.5 translation moves the unit cube's
			// centre to the origin so that scaling and rotation happen about the centre.
			// refreshChartTransform finds the scale at index 1 and the rotation at index 2 by
			// position.
			t3d.Children.Add( new TranslateTransform3D() { OffsetX = -0.5, OffsetY = -0.5, OffsetZ = -0.5 } );
			t3d.Children.Add( new ScaleTransform3D() );
			t3d.Children.Add( new RotateTransform3D() );
			this.chartModel = new Model3DGroup() { Transform = t3d };

			topGroup.Children.Add( this.ambientLight );
			topGroup.Children.Add( this.diffuseLight );
			topGroup.Children.Add( this.chartModel );

			this.viewport3D.Camera = new PerspectiveCamera();
			this.viewport3D.Children.Add( new ModelVisual3D() { Content = topGroup } );
			// On resize the aspect is refreshed first because the automatic aspect depends on the
			// width-to-height ratio. The camera distance then depends on ActualAspect, and the
			// transform applies the new scale and redraws the axes.
			this.viewport3D.SizeChanged += ( o, e ) =>
			{
				refreshActualAspect();
				refreshCamera();
				refreshChartTransform();
			};

			// The path styles are bound to AxisStyle and GridStyle on this control, so changing
			// those restyles the lines without any refresh call.
			this.underlay.Children.Add( this.axesPath );
			this.underlay.Children.Add( this.gridPath );
			this.axesPath.SetBinding( FrameworkElement.StyleProperty, new Binding( AxisStylePropertyName ) { Source = this } );
			this.gridPath.SetBinding( FrameworkElement.StyleProperty, new Binding( GridStylePropertyName ) { Source = this } );

			// Child order sets the drawing order: lines under the 3D scene, labels above it.
			this.content.Children.Add( this.underlay );
			this.content.Children.Add( this.viewport3D );
			this.content.Children.Add( this.overlay );

			// Data source events reach fastItemsSource_Event, which does nothing in this class.
			this.fastItemsSource.Event += this.fastItemsSource_Event;

			this.Focusable = true;

			// initAxisModel adds to chartModel, so it must run after the scene group is built.
			initAxisModel();

			// Property defaults never fire change callbacks, so these calls bring the camera,
			// lights and transform in line with them at construction.
			refreshCamera();
			refreshLighting();
			refreshChartTransform();

			VisualStateManager.GoToState( this, Chart3D.NormalStateName, false );
			VisualStateManager.GoToState( this, Chart3D.IdleStateName, false );
			VisualStateManager.GoToState( this, Chart3D.UnfocusedStateName, false );
		}
		#endregion // Constructor

		#region Dependency Properties

		#region XAxis
		/// <summary>
		/// Identifies the <see cref="XAxis"/> dependency property.
		/// </summary>
		public static DependencyProperty XAxisProperty = DependencyProperty.Register(Chart3D.XAxisPropertyName, typeof(Scale), typeof(Chart3D),
		  new PropertyMetadata( null, ( DependencyObject sender, DependencyPropertyChangedEventArgs args ) =>
			{
				( (Chart3D)sender ).OnPropertyChanged( new PropertyChangedEventArgs<Scale>( args.Property.Name, (Scale)args.OldValue, (Scale)args.NewValue ) );
			}
		  ) );

		#endregion // XAxis

		#region YAxis
		/// <summary>
		/// Identifies the <see cref="YAxis"/> dependency property.
		/// </summary>
		public static DependencyProperty YAxisProperty = DependencyProperty.Register(Chart3D.YAxisPropertyName, typeof(Scale), typeof(Chart3D),
		  new PropertyMetadata( null, ( DependencyObject sender, DependencyPropertyChangedEventArgs args ) =>
			{
				( (Chart3D)sender ).OnPropertyChanged( new PropertyChangedEventArgs<Scale>( args.Property.Name, (Scale)args.OldValue, (Scale)args.NewValue ) );
			}
		  ) );

		#endregion // YAxis

		#region ValueAxis
		/// <summary>
		/// Identifies the <see cref="ValueAxis"/> dependency property.
		/// </summary>
		public static DependencyProperty ValueAxisProperty = DependencyProperty.Register(Chart3D.ValueAxisPropertyName, typeof(Scale), typeof(Chart3D),
		  new PropertyMetadata( null, ( DependencyObject sender, DependencyPropertyChangedEventArgs args ) =>
			{
				( (Chart3D)sender ).OnPropertyChanged( new PropertyChangedEventArgs<Scale>( args.Property.Name, (Scale)args.OldValue, (Scale)args.NewValue ) );
			}
		  ) );

		#endregion // ValueAxis

		#region ItemsSource
		/// <summary>
		/// Identifies the <see cref="ItemsSource"/> dependency property
		/// </summary>
		public static DependencyProperty ItemsSourceProperty = DependencyProperty.Register(Chart3D.ItemsSourcePropertyName, typeof(IEnumerable), typeof(Chart3D),
			new PropertyMetadata( ( DependencyObject sender, DependencyPropertyChangedEventArgs args ) =>
			{
				((Chart3D)sender).OnPropertyChanged( new PropertyChangedEventArgs( args.Property.Name ) );
			} )
		);
		#endregion // ItemsSource

		#region Perspective
		/// <summary>
		/// Identifies the <see cref="Perspective"/> dependency property
		/// </summary>
		public static DependencyProperty PerspectiveProperty = DependencyProperty.Register(Chart3D.PerspectivePropertyName, typeof(double), typeof(Chart3D),
			new PropertyMetadata( 0.5, ( DependencyObject sender, DependencyPropertyChangedEventArgs args ) =>
			{
				((Chart3D)sender).OnPropertyChanged( new PropertyChangedEventArgs( args.Property.Name ) );
			} )
		);
		#endregion // Perspective

		#region Rotation
		/// <summary>
		/// Identifies the <see cref="Rotation"/> dependency property
		/// </summary>
		public static DependencyProperty RotationProperty = DependencyProperty.Register(Chart3D.RotationPropertyName, typeof(Rotation3D), typeof(Chart3D),
			new PropertyMetadata( null, ( DependencyObject sender, DependencyPropertyChangedEventArgs args ) =>
			{
				((Chart3D)sender).OnPropertyChanged( new PropertyChangedEventArgs( args.Property.Name ) );
			} )
		);
		#endregion // Rotation

		#region Aspect
		/// <summary>
		/// Identifies the <see cref="Aspect"/> dependency property
		/// </summary>
		public static DependencyProperty AspectProperty = DependencyProperty.Register(Chart3D.AspectPropertyName, typeof(Vector3D), typeof(Chart3D),
			new PropertyMetadata( new Vector3D( 0, 0, 0 ), ( DependencyObject sender, DependencyPropertyChangedEventArgs args ) =>
			{
				((Chart3D)sender).OnPropertyChanged( new PropertyChangedEventArgs( args.Property.Name ) );
			} )
		);
		#endregion // Aspect

		#region Lighting
		/// <summary>
		/// Identifies the <see cref="Lighting"/> dependency property
		/// </summary>
		public static DependencyProperty LightingProperty = DependencyProperty.Register(Chart3D.LightingPropertyName, typeof(double), typeof(Chart3D),
			new PropertyMetadata( 0.5, ( DependencyObject sender, DependencyPropertyChangedEventArgs args ) =>
			{
				((Chart3D)sender).OnPropertyChanged( new PropertyChangedEventArgs( args.Property.Name ) );
			} )
		);
		#endregion // Lighting

		#region LightDirection
		/// <summary>
		/// Identifies the <see cref="LightDirection"/> dependency property
		/// </summary>
		public static DependencyProperty LightDirectionProperty = DependencyProperty.Register(Chart3D.LightDirectionPropertyName, typeof(Vector3D), typeof(Chart3D),
			new PropertyMetadata( new Vector3D( 0, 0, -1 ), ( DependencyObject sender, DependencyPropertyChangedEventArgs args ) =>
			{
				((Chart3D)sender).OnPropertyChanged( new PropertyChangedEventArgs( args.Property.Name ) );
			} )
		);
		#endregion // LightDirection

		#region AxisStyle
		/// <summary>
		/// Identifies the <see cref="AxisStyle"/> dependency property
		/// </summary>
		public static DependencyProperty AxisStyleProperty = DependencyProperty.Register(Chart3D.AxisStylePropertyName, typeof(Style), typeof(Chart3D),
			new PropertyMetadata( ( DependencyObject sender, DependencyPropertyChangedEventArgs args ) =>
			{
				((Chart3D)sender).OnPropertyChanged( new PropertyChangedEventArgs( args.Property.Name ) );
			} )
		);
		#endregion // AxisStyle

		#region GridStyle
		/// <summary>
		/// Identifies the <see cref="GridStyle"/> dependency property
		/// </summary>
		public static DependencyProperty GridStyleProperty = DependencyProperty.Register(Chart3D.GridStylePropertyName, typeof(Style), typeof(Chart3D),
			new PropertyMetadata( ( DependencyObject sender, DependencyPropertyChangedEventArgs args ) =>
			{
				((Chart3D)sender).OnPropertyChanged( new PropertyChangedEventArgs( args.Property.Name ) );
			} )
		);
		#endregion // GridStyle
		#endregion // Dependency Properties

		#region Properties

		#region Public

		#region XAxis
		/// <summary>
		/// Gets or sets x-axis of the surface in chart model coordinates
		/// </summary>
		public Scale XAxis
		{
			get { return (Scale)this.GetValue( Chart3D.XAxisProperty ); }
			set { this.SetValue( Chart3D.XAxisProperty, value ); }
		}
		#endregion // XAxis

		#region YAxis
		/// <summary>
		/// Gets or sets Y-axis of the surface in chart model coordinates
		/// </summary>
		public Scale YAxis
		{
			get { return (Scale)this.GetValue( Chart3D.YAxisProperty ); }
			set { this.SetValue( Chart3D.YAxisProperty, value ); }
		}
		#endregion // YAxis

		#region ValueAxis
		/// <summary>
		/// Gets or sets Z-axis of the surface in chart model coordinates
		/// </summary>
		public Scale ValueAxis
		{
			// ValueAxis is the model's Z direction; refreshAxes draws it along (0, 0, 1).
			get { return (Scale)this.GetValue( Chart3D.ValueAxisProperty ); }
			set { this.SetValue( Chart3D.ValueAxisProperty, value ); }
		}
		#endregion // ValueAxis

		#region ItemsSource
		/// <summary>
		/// Gets or sets the data source
		/// </summary>
		public IEnumerable ItemsSource
		{
			get { return (IEnumerable)this.GetValue( ItemsSourceProperty ); }
			set { this.SetValue( ItemsSourceProperty, value ); }
		}
		#endregion // ItemsSource

		#region Perspective
		/// <summary>
		/// Gets or sets the perspective foreshortening
		/// </summary>
		public double Perspective
		{
			// refreshCamera treats NaN as 0 and clamps the value to [0.001, 1]; the default 0.5
			// gives a 55 degree field of view.
			get { return (double)this.GetValue( PerspectiveProperty ); }
			set { this.SetValue( PerspectiveProperty, value ); }
		}
		#endregion // Perspective

		#region Rotation
		/// <summary>
		/// Gets or sets the Rotation of the chart
		/// </summary>
		/// <value>
		/// A <see cref="Rotation3D"/> that represents the rotation of the chart.
		/// </value>
		public Rotation3D Rotation
		{
			// Null by default. Assigning it runs refreshChartTransform, which copies the value
			// into the model's RotateTransform3D.
			get { return (Rotation3D)GetValue( RotationProperty ); }
			set { SetValue( RotationProperty, value ); }
		}
		#endregion // Rotation

		#region Aspect
		/// <summary>
		/// Gets or sets the aspect of the chart
		/// </summary>
		/// <value>
		/// A <see cref="Vector3D"/> that represents the Aspect.
		/// </value>
		public Vector3D Aspect
		{
			// With the default (0, 0, 0), or any value without a positive component, the aspect
			// follows the viewport shape. Otherwise the value is normalized so its largest
			// component is 1.
			get { return (Vector3D)GetValue( AspectProperty ); }
			set { SetValue( AspectProperty, value ); }
		}
		#endregion // Aspect

		#region ActualAspect
		public const string ActualAspectPropertyName = "ActualAspect";

		/// <summary>
		/// The PropertyChanged event raised under ActualAspectPropertyName has no case in
		/// OnPropertyChanged, so setting this value triggers no refresh by itself.
		/// </summary>
		public Vector3D ActualAspect
		{
			get { return actualAspect; }
			private set
			{
				actualAspect = value;
				this.OnPropertyChanged( new PropertyChangedEventArgs( ActualAspectPropertyName ) );
			}
		}
		#endregion // ActualAspect

		#region Lighting
		/// <summary>
		/// Gets or sets directional lighting strength
		/// </summary>
		/// <value>
		/// A <see cref="double"/> between 0 and 1 that represents the share of directional light.
		/// </value>
		public double Lighting
		{
			// refreshLighting clamps the value to [0, 1] and gives the directional light this
			// share of full white and the ambient light the rest.
			get { return (double)GetValue( LightingProperty ); }
			set { SetValue( LightingProperty, value ); }
		}
		#endregion // Lighting

		#region LightDirection
		/// <summary>
		/// Gets or sets the direction to the directional source
		/// </summary>
		/// <value>
		/// A <see cref="Vector3D"/> that represents the light direction.
		/// </value>
		public Vector3D LightDirection
		{
			// Copied as is into the directional light; the default (0, 0, −1) shines along the
			// camera's look direction because the lights are not rotated with the chart.
			get { return (Vector3D)GetValue( LightDirectionProperty ); }
			set { SetValue( LightDirectionProperty, value ); }
		}
		#endregion // LightDirection

		#region AxisStyle
		/// <summary>
		/// Gets or sets the style of the axis lines
		/// </summary>
		/// <value>
		/// A <see cref="Style"/> that is applied to the axis lines.
		/// </value>
		public Style AxisStyle
		{
			get { return (Style)GetValue( AxisStyleProperty ); }
			set { SetValue( AxisStyleProperty, value ); }
		}
		#endregion // AxisStyle

		#region GridStyle
		/// <summary>
		/// Gets or sets the style of the grid lines
		/// </summary>
		/// <value>
		/// A <see cref="Style"/> that is applied to the grid lines.
		/// </value>
		public Style GridStyle
		{
			get { return (Style)GetValue( GridStyleProperty ); }
			set { SetValue( GridStyleProperty, value ); }
		}
		#endregion // GridStyle
		#endregion // Public

		#endregion // Properties

		#region Methods

		#region Private

		/// <summary>
		/// True from a press inside the trackball disc that captured the mouse until the matching
		/// release.
		/// </summary>
		private bool trackballing;

		/// <summary>
		/// Composes the chain from model to pixel: the chart model transform, the camera view, the
		/// projection for the current width-to-height ratio, then scaling into viewport pixels.
		/// Appending keeps that order for points multiplied through the result.
		/// </summary>
		private Matrix3D modelToViewportMatrix()
		{
			var projection = this.chartModel.Transform.Value;
			projection.Append( CameraUtil.GetViewMatrix( this.viewport3D.Camera ) );
			projection.Append( CameraUtil.GetProjectionMatrix( this.viewport3D.Camera, this.viewport3D.ActualWidth / this.viewport3D.ActualHeight ) );
			projection.Append( CameraUtil.GetViewportScaleMatrix( 0, this.viewport3D.ActualWidth, 0, this.viewport3D.ActualHeight ) );

			return projection;
		}
		
		/// <summary>
		/// Transforms the point with w = 1 and divides by the resulting W, the perspective divide,
		/// giving pixel X and Y.
		/// </summary>
		private static Point modelToViewport( Matrix3D matrix, Point3D point )
		{
			var result = matrix.Transform( new Point4D( point.X, point.Y, point.Z, 1 ) );
			return new Point( result.X / result.W, result.Y / result.W );
		}

		/// <summary>
		/// Like modelToViewport, but also keeps the divided Z, which refreshLinearAxis uses to
		/// compare the depth of two points.
		/// </summary>
		private static Point3D modelToViewport3( Matrix3D matrix, Point3D point )
		{
			var result = matrix.Transform( new Point4D( point.X, point.Y, point.Z, 1 ) );
			return new Point3D( result.X / result.W, result.Y / result.W, result.Z / result.W );
		}

		private static Point modelToViewport( Matrix3D matrix, double x, double y, double z )
		{
			var result = matrix.Transform( new Point4D( x, y, z, 1 ) );
			return new Point( result.X / result.W, result.Y / result.W );
		}

		private void refreshActualAspect()
		{
			var aspect = this.Aspect;
			// The aspect comes from the viewport only when no component is positive. With b =
			// width / height, an 800×400 viewport gives b = 2 and aspect (1, 0.5, 0.5), a 400×800
			// viewport gives (0.5, 1, 0.5), and a square one gives (1, 1, 1).
			if (aspect.X <= 0 && aspect.Y <= 0 && aspect.Z <= 0)
			{
				// NOTE b is width/height of viewport already defined in max 1 scale
				var b = this.viewport3D.ActualWidth / this.viewport3D.ActualHeight;
				aspect = new Vector3D( Math.Min( b, 1 ), Math.Min( 1 / b, 1 ), Math.Min( b, 1 / b ) );
			}
			else
			{
				// Otherwise each component is divided by the largest, so (2, 1, 4) becomes (0.5,
				// 0.25, 1) and the cube stays within the unit box.
				aspect = this.Aspect / MathUtil.Max( this.Aspect.X, this.Aspect.Y, this.Aspect.Z );
			}

			// Assigning only on an actual change keeps the ActualAspect notification from firing
			// on resizes that leave the result unchanged.
			if (aspect.X != this.ActualAspect.X || aspect.Y != this.ActualAspect.Y || aspect.Z != this.ActualAspect.Z)
			{
				this.ActualAspect = aspect;
			}
		}

		private void refreshLighting()
		{
			// Directional and ambient intensities always sum to 255. Lighting 0.5 gives i = 127,
			// since the byte cast truncates 127.5, and j = 128. Lighting 1 makes the light purely
			// directional, and out-of-range values are clamped first.
			byte i = (byte)(255 * MathUtil.Clamp( this.Lighting, 0, 1 ));
			byte j = (byte)(255 - i);

			this.diffuseLight.Color = Color.FromArgb( 255, i, i, i );
			this.diffuseLight.Direction = this.LightDirection;
			this.ambientLight.Color = Color.FromArgb( 255, j, j, j );
		}
		
		/// <summary>
		/// Applies the current rotation and actual aspect to the chart model and refreshes the axes.
		/// </summary>
		protected virtual void refreshChartTransform()
		{
			// Relies on the group built in the constructor, with the scale at index 1 and the
			// rotation at index 2. refreshAxes runs last because every projected axis point
			// depends on this transform.
			var tg = this.chartModel.Transform as Transform3DGroup;
			var st = tg.Children[1] as ScaleTransform3D;
			var rt = tg.Children[2] as RotateTransform3D;
			rt.Rotation = this.Rotation;

			st.ScaleX = this.ActualAspect.X;
			st.ScaleY = this.ActualAspect.Y;
			st.ScaleZ = this.ActualAspect.Z;

			this.refreshAxes();
		}

		protected void refreshCamera()
		{
			// NOTE: All these assume camera orientation: -Z

			var syn = this.ActualAspect.Length * 0.5; // radius of bounding sphere
			// NaN becomes 0 and the lower bound 0.001 keeps the field of view and the sine below
			// from reaching zero.
			var p = MathUtil.Clamp( double.IsNaN( this.Perspective ) ? 0 : this.Perspective, 0.001, 1 );
			var fov = 110.0 * p;
			// syl is the gap from the camera to the front of the bounding sphere when the sphere
			// just fits the field of view, because the centre must lie syn / sin(fov / 2) away;
			// the argument is fov / 2 in radians. Perspective 0.5 gives fov 55, sin(27.5°) ≈
			// 0.462, syl ≈ 1.010 and far ≈ 2.742.
			var syl = syn * (1.0 / Math.Sin( Math.PI / 2.0 * fov / 180.0 ) - 1.0);
			var far = syl + 2.0 * syn;

			var c = this.viewport3D.Camera as PerspectiveCamera;
			// A camera of another type is replaced by a perspective camera built from the stored
			// look and up directions.
			if (c == null)
			{
				c = new PerspectiveCamera( new Point3D( 0, 0, 0 ), this.lookDirection, this.upDirection, fov );
				this.viewport3D.Camera = c;
			}

			// Halfway between near and far is syl + syn, the sphere centre's distance, about 1.876
			// in the example, so the near and far planes touch the sphere's front and back. At the
			// 0.001 floor the field of view is 0.11 degrees and the camera sits very far away,
			// giving a nearly flat projection.
			c.Position = new Point3D( 0, 0, 0.5 * (syl + far) );
			c.FieldOfView = fov;
			c.NearPlaneDistance = syl;
			c.FarPlaneDistance = far;

			// The projection used for the 2D overlay has changed, so the lines and labels are
			// rebuilt.
			this.refreshAxes();
		}

		private void initAxisModel()
		{
			// Half-opaque white walls for the unit cube. They are added to chartModel so they take
			// the same centring, scale and rotation as everything else.
			var mg = new MaterialGroup();
			mg.Children.Add( new DiffuseMaterial() { Brush = new SolidColorBrush( Colors.White ) { Opacity = 0.5 } } );
			this.axisModel = new GeometryModel3D() { Geometry = new MeshGeometry3D(), Material = mg };

			this.chartModel.Children.Add( this.axisModel );

			MeshGeometry3D m3 = this.axisModel.Geometry as MeshGeometry3D;
			m3.Positions.Clear();
			m3.Normals.Clear();
			m3.TriangleIndices.Clear();
			// Each face lists its corners so the triangles face into the cube; for x = 0 the
			// computed normal is (1, 0, 0). Only Material is set, so just the walls whose inside
			// faces the camera are drawn: the walls behind the data, whatever the rotation.
			face( m3,
				new Point3D( 0, 0, 1 ),
				new Point3D( 0, 0, 0 ),
				new Point3D( 0, 1, 0 ),
				new Point3D( 0, 1, 1 ) );
			face( m3,
				new Point3D( 1, 0, 1 ),
				new Point3D( 1, 1, 1 ),
				new Point3D( 1, 1, 0 ),
				new Point3D( 1, 0, 0 ) );
			face( m3,
				new Point3D( 1, 1, 0 ),
				new Point3D( 1, 1, 1 ),
				new Point3D( 0, 1, 1 ),
				new Point3D( 0, 1, 0 ) );
			face( m3,
				new Point3D( 0, 0, 0 ),
				new Point3D( 0, 0, 1 ),
				new Point3D( 1, 0, 1 ),
				new Point3D( 1, 0, 0 ) );
			face( m3,
				new Point3D( 0, 0, 0 ),
				new Point3D( 1, 0, 0 ),
				new Point3D( 1, 1, 0 ),
				new Point3D( 0, 1, 0 ) );
			face( m3,
				new Point3D( 0, 1, 1 ),
				new Point3D( 1, 1, 1 ),
				new Point3D( 1, 0, 1 ),
				new Point3D( 0, 0, 1 ) );
		}

		/// <summary>
		/// Adds a quad as the triangles p0-p1-p2 and p0-p2-p3 with six unshared vertices, so each
		/// face keeps its own flat normal. Each index is read before its position is added and so
		/// points at it. The normal is not normalized but has length 1 for the unit squares used
		/// here.
		/// </summary>
		private void face( MeshGeometry3D mesh, Point3D p0, Point3D p1, Point3D p2, Point3D p3 )
		{
			var n = Vector3D.CrossProduct( p2 - p1, p0 - p1 );

			mesh.TriangleIndices.Add( mesh.Positions.Count );
			mesh.Positions.Add( p0 );
			mesh.Normals.Add( n );
			mesh.TriangleIndices.Add( mesh.Positions.Count );
			mesh.Positions.Add( p1 );
			mesh.Normals.Add( n );
			mesh.TriangleIndices.Add( mesh.Positions.Count );
			mesh.Positions.Add( p2 );
			mesh.Normals.Add( n );
			mesh.TriangleIndices.Add( mesh.Positions.Count );
			mesh.Positions.Add( p0 );
			mesh.Normals.Add( n );
			mesh.TriangleIndices.Add( mesh.Positions.Count );
			mesh.Positions.Add( p2 );
			mesh.Normals.Add( n );
			mesh.TriangleIndices.Add( mesh.Positions.Count );
			mesh.Positions.Add( p3 );
			mesh.Normals.Add( n );
		}

		public void refreshAxes()
		{
			// Projects the eight cube corners to pixels; each name gives the corner's x, y and z
			// as 0 or 1.
			var projection = this.modelToViewportMatrix();
			var v000 = modelToViewport( projection, 0.0, 0.0, 0.0 );
			var v001 = modelToViewport( projection, 0.0, 0.0, 1.0 );
			var v010 = modelToViewport( projection, 0.0, 1.0, 0.0 );
			var v011 = modelToViewport( projection, 0.0, 1.0, 1.0 );
			var v100 = modelToViewport( projection, 1.0, 0.0, 0.0 );
			var v101 = modelToViewport( projection, 1.0, 0.0, 1.0 );
			var v110 = modelToViewport( projection, 1.0, 1.0, 0.0 );
			var v111 = modelToViewport( projection, 1.0, 1.0, 1.0 );

			double a000;  // upper index of front face
			Point a = v000;
			Point b = v001;
			Point c = v010;
			Point d = v110;
			// For each pair of opposite faces, the signed screen area of a triangle on one face is
			// compared with that of a triangle on the other. That comparison changes with how each
			// face winds on screen as the cube turns, and its result, 0 or 1, picks the wall
			// coordinate for the axis edges. This pair is x = 0 against x = 1.
			a000 = (GeometryUtil.SignedArea( a, b, c ) < GeometryUtil.SignedArea( d, v101, v100 )) ? 1 : 0;

			double a100;  // upper index of right face
			a = v000;
			b = v100;
			c = v101;
			d = v111;
			// Same test for y = 0 against y = 1; the result becomes ax.Y.
			a100 = (GeometryUtil.SignedArea( a, b, c ) < GeometryUtil.SignedArea( d, v110, v010 )) ? 1 : 0;

			double a010;  // upper index of top face
			a = v000;
			b = v010;
			c = v110;
			d = v111;
			// Same test for z = 0 against z = 1; the result becomes ax.Z.
			a010 = (GeometryUtil.SignedArea( a, b, c ) < GeometryUtil.SignedArea( d, v011, v001 )) ? 1 : 0;

			// axes 
			var ax = new Point3D( a000, a100, a010 );

			// Every call discards all labels and path geometry and starts fresh, since
			// refreshLinearAxis only appends.
			this.overlay.Children.Clear();
			this.gridPath.Data = new GeometryGroup();
			this.axesPath.Data = new GeometryGroup();

			// Each axis runs along a cube edge chosen by ax. t0 and t1 step from that edge across
			// the two walls meeting there into the cube: +1 when the edge is at 0, −1 when it is
			// at 1. Example: ax = (1, 0, 1) puts the X axis at y = 0, z = 1 with t0 = (0, 1, 0)
			// and t1 = (0, 0, −1).
			this.refreshLinearAxis( this.XAxis, projection, new Point3D( 0, ax.Y, ax.Z ), new Vector3D( 1, 0, 0 ), new Vector3D( 0, ax.Y == 0 ? 1 : -1, 0 ), new Vector3D( 0, 0, ax.Z == 0 ? 1 : -1 ) );
			this.refreshLinearAxis( this.YAxis, projection, new Point3D( ax.X, 0, ax.Z ), new Vector3D( 0, 1, 0 ), new Vector3D( ax.X == 0 ? 1 : -1, 0, 0 ), new Vector3D( 0, 0, ax.Z == 0 ? 1 : -1 ) );
			this.refreshLinearAxis( this.ValueAxis, projection, new Point3D( ax.X, ax.Y, 0 ), new Vector3D( 0, 0, 1 ), new Vector3D( ax.X == 0 ? 1 : -1, 0, 0 ), new Vector3D( 0, ax.Y == 0 ? 1 : -1, 0 ) );
		}
		
		private void refreshLinearAxis( Scale scale, Matrix3D projection, Point3D o, Vector3D d, Vector3D t0, Vector3D t1 )
		{
			// Nothing is drawn for a missing scale or one without a finite range.
			if (null == scale || !MathUtil.IsFinite(scale.ActualMinimumValue) || !MathUtil.IsFinite(scale.ActualMaximumValue))
			{
				return;
			}

			var axes =
				this.axesPath.Data as GeometryGroup;
			
			var grid =
				this.gridPath.Data as GeometryGroup;

			// The step aims at roughly eleven intervals across the range. Ticks are whole
			// multiples of dt, so i0 and i1 bracket the range and the loop later skips values
			// outside it. If the step comes out as 10 for a range of 3 to 97, i0 = 0 and i1 = 10.
			var dt = MathUtil.NiceRound( MathUtil.NiceCeiling( scale.ActualMaximumValue - scale.ActualMinimumValue ) / 11.0 );

			// when dt is too small, floating point errors really mess up lower/upper loop bounds
			int i0 = (int)Math.Floor( scale.ActualMinimumValue / dt ); 
			int i1 = (int)Math.Ceiling( scale.ActualMaximumValue / dt );

			// pd is the number of decimals the step needs: dt = 0.5 gives log10 ≈ −0.301, floor −1
			// and pd = 1, while dt = 10 gives −1, raised to 0. It fills the {precision}
			// placeholder in LabelFormat and sets the rounding of each label.
			int pd = (int)Math.Max( -Math.Floor( Math.Log10( dt ) ), 0 );
			var format = (scale.LabelFormat ?? "{0:N{precision}}").Replace( "{precision}", pd.ToString() );

			// Labels and the title go on one of the two edges parallel to the axis, o + t0 or o +
			// t1. The far ends of both are projected, and the one with the smaller projected depth
			// wins.
			var p1a = modelToViewport3( projection, o + t0 + d );
			var p1b = modelToViewport3( projection, o + t1 + d );
			var p1 = p1a.Z < p1b.Z ? o + t0 : o + t1;

			// The title is centred on the midpoint of the label edge and styled from the scale's
			// TitleStyle. Measuring with unbounded size supplies DesiredSize before layout, so the
			// text can be centred on that point.
			if (!string.IsNullOrWhiteSpace( scale.Title ))
			{
				var point = modelToViewport( projection, p1 + d * 0.5 );
				var t = new TextBlock() { Text = scale.Title };
				this.overlay.Children.Add( t );
				t.SetBinding( FrameworkElement.StyleProperty, new Binding( Scale.TitleStylePropertyName ) { Source = scale } );
				t.Measure( new Size( double.PositiveInfinity, double.PositiveInfinity ) );
				Canvas.SetLeft( t, point.X - 0.5 * t.DesiredSize.Width );
				Canvas.SetTop( t, point.Y - 0.5 * t.DesiredSize.Height );
			}

			for (var i = i0; i <= i1; i++)
			{
				var v = i * dt; // value being evaluated
				var s = scale.GetScaledValue( v ); // scaled value being evaluated
				// Only ticks whose scaled value lies in [0, 1] fall on the cube. From each one,
				// lines run from the axis edge across both walls along t0 and t1.
				if (s >= 0 && s <= 1)
				{
					var p0 = o + d * s;
					// The tick at value 0 goes into axesPath, styled by AxisStyle, and all others
					// into gridPath, so an axis line appears only when 0 lies within the scale's
					// range.
					if (i == 0)
					{
						// axis line
						axes.Children.Add( new LineGeometry( modelToViewport( projection, p0 ), modelToViewport( projection, p0 + t0 ) ) );
						axes.Children.Add( new LineGeometry( modelToViewport( projection, p0 ), modelToViewport( projection, p0 + t1 ) ) );
					}
					else
					{
						// gridline
						grid.Children.Add( new LineGeometry( modelToViewport( projection, p0 ), modelToViewport( projection, p0 + t0 ) ) );
						grid.Children.Add( new LineGeometry( modelToViewport( projection, p0 ), modelToViewport( projection, p0 + t1 ) ) );
					}
				}
				// Places the label at the tick's position on the label edge, centred like the
				// title, with v rounded to pd decimals and styled from the scale's LabelStyle.
				if (s >= 0 && s <= 1)
				{
					// label
					var point = modelToViewport( projection, p1 + d * s );
					var label = string.Format( format, Math.Round( v, pd ) );
					var textLabel = new TextBlock() { Text = label };
					this.overlay.Children.Add( textLabel );
					textLabel.SetBinding( FrameworkElement.StyleProperty, new Binding( Scale.LabelStylePropertyName ) { Source = scale } );
					textLabel.Measure( new Size( double.PositiveInfinity, double.PositiveInfinity ) );
					Canvas.SetLeft( textLabel, point.X - 0.5 * textLabel.DesiredSize.Width );
					Canvas.SetTop( textLabel, point.Y - 0.5 * textLabel.DesiredSize.Height );
				}
			}
		}

		protected void refreshValueRamp( Scale scale )
		{
			// The contour ramp is rebuilt first, and the colour strip below is built only when the
			// same checks pass.
			this.refreshContourRamp( scale );

			if (null == scale || !MathUtil.IsFinite( scale.ActualMinimumValue ) || !MathUtil.IsFinite( scale.ActualMaximumValue ) || scale.Colors == null)
			{
				return;
			}

			// A 512×1 strip: column i gets the ValueAxis colour for i / 511, so the left pixel
			// stands for 0, the right pixel for 1, and column 256 for about 0.501.
			int w = 512;
			int h = 1;

			DrawingVisual drawingVisual = new DrawingVisual();
			DrawingContext drawingContext = drawingVisual.RenderOpen();

			Rect r = new Rect( 0, 0, 1, h );

			for ( int i = 0; i < w; ++i )
			{
				var v = (double)i / (w - 1);
				var c = this.ValueAxis.GetColor( v );
				var s = new SolidColorBrush( c );

				r.X = i;
				drawingContext.DrawRectangle( s, null, r );
			}

			drawingContext.Close();

			// The drawing is rendered to pixels and kept in valueRamp as an ImageBrush with
			// absolute viewport units.
			var bmp = new RenderTargetBitmap( w, h, 0, 0, PixelFormats.Default );
			bmp.Render( drawingVisual );

			this.valueRamp = new ImageBrush( bmp ) { ViewportUnits = BrushMappingMode.Absolute };
		}

		protected void refreshContourRamp( Scale scale )
		{
			if (null == scale || !MathUtil.IsFinite( scale.ActualMinimumValue ) || !MathUtil.IsFinite( scale.ActualMaximumValue ) || scale.Colors == null)
			{
				return;
			}

			int w = 512;
			int h = 1;

			DrawingVisual drawingVisual = new DrawingVisual();
			DrawingContext drawingContext = drawingVisual.RenderOpen();

			// The strip starts fully transparent, so only the contour lines show when the brush is
			// layered over other shading.
			var t0 = new SolidColorBrush( Colors.Transparent );

			var p0 = new Pen( new SolidColorBrush( Colors.Black ), 0.5 );
			drawingContext.DrawRectangle( t0, null, new Rect( 0, 0, w, h ) );

			// gridlines: sample at project ticks
			var dt = MathUtil.NiceRound( MathUtil.NiceCeiling( scale.ActualMaximumValue - scale.ActualMinimumValue ) / 11.0 );

			// when dt is too small, floating point errors really mess up lower/upper loop bounds
			int i0 = (int)Math.Floor( scale.ActualMinimumValue / dt );
			int i1 = (int)Math.Ceiling( scale.ActualMaximumValue / dt );

			for (int i = i0; i <= i1; i++)
			{
				var v = i * dt;
				var s = scale.GetScaledValue( v );

				var x = w * s;
				var p1 = new Point( x, 0 );
				var p2 = new Point( x, h );

				drawingContext.DrawLine( p0, p1, p2 );
			}

			drawingContext.Close();

			var bmp = new RenderTargetBitmap( w, h, 0, 0, PixelFormats.Default );
			bmp.Render( drawingVisual );

			// Kept in contourRamp as an ImageBrush with absolute viewport units.
			this.contourRamp = new ImageBrush( bmp ) { ViewportUnits = BrushMappingMode.Absolute };
		}

		/// <summary>
		/// Reports no hit here, so the series mouse-down and mouse-move events fire only when a
		/// derived chart overrides this to hit-test a viewport position and return the model point.
		/// </summary>
		protected virtual bool pick( out Point3D hitPoint, Point mouseposition )
		{
			hitPoint = new Point3D();
			return false;
		}

		/// <summary>
		/// Finds the distance along the ray to the plane normal·x = Constant. t is the origin's
		/// signed offset from the plane, and −t / dn counts direction steps to reach it. Example:
		/// origin (0, 0, 5), direction (0, 0, −1) and the plane z = 0 give dn = −1, t = 5 and a
		/// result of 5. Hits behind the origin return NaN.
		/// </summary>
		private static double Intersection( Plane3D plane, Ray3D ray )
		{
			var dn = Vector3D.DotProduct( ray.Direction, plane.Normal );
			var t = Vector3D.DotProduct( plane.Normal, new Vector3D( ray.Origin.X, ray.Origin.Y, ray.Origin.Z ) ) - plane.Constant;
			var retval = -t / dn;
			return retval < 0.0 ? double.NaN : retval;
		}

		#endregion Private
		#endregion Methods

		#region INotifyPropertyChanged Members
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// PropertyChanged is raised before any refresh, so listeners run before the scene is
		/// updated.
		/// </summary>
		protected virtual void OnPropertyChanged( PropertyChangedEventArgs e )
		{
			// Raise System.ComponentModel.INotifyPropertyChanged.PropertyChanged event.
			if (this.PropertyChanged != null) { this.PropertyChanged( this, e ); }

			// Aspect refreshes ActualAspect first because the camera and scale both read it.
			// Perspective needs only the camera and Rotation only the transform, and both of those
			// redraw the axes. Axis, ItemsSource and style changes only raise the event.
			switch ( e.PropertyName )
			{
				case AspectPropertyName:
					this.refreshActualAspect();
					this.refreshCamera();
					this.refreshChartTransform();
					break;

				case LightingPropertyName:
				case LightDirectionPropertyName:
					this.refreshLighting();
					break;

				case PerspectivePropertyName:
					this.refreshCamera();
					break;

				case RotationPropertyName:
					this.refreshChartTransform();
					break;
			}
		}

		#endregion INotifyPropertyChanged interface

		#region Property Name Constants

		#region Protected

		/// <summary>
		/// These strings must match the registered dependency property names, because
		/// OnPropertyChanged dispatches on them and the path style bindings use
		/// AxisStylePropertyName and GridStylePropertyName.
		/// </summary>
		protected const string XAxisPropertyName = "XAxis";
		protected const string YAxisPropertyName = "YAxis";
		protected const string ValueAxisPropertyName = "ValueAxis";
		protected const string ItemsSourcePropertyName = "ItemsSource";
		protected const string PerspectivePropertyName = "Perspective";
		protected const string RotationPropertyName = "Rotation";
		protected const string AspectPropertyName = "Aspect";
		protected const string LightingPropertyName = "Lighting";
		protected const string LightDirectionPropertyName = "LightDirection";
		protected const string AxisStylePropertyName = "AxisStyle";
		protected const string GridStylePropertyName = "GridStyle";

		#endregion Protected

		#region Private

		/// <summary>
		/// A template's visual states must carry these names for the GoToState calls to have any
		/// effect.
		/// </summary>
		private const string NormalStateName = "Normal";

		private const string MouseOverStateName = "MouseOver";

		private const string IdleStateName = "Idle";

		private const string DraggingStateName = "Dragging";
		private const string FocusedStateName = "Focused";
		private const string UnfocusedStateName = "Unfocused";

		#endregion Private

		#endregion Property Name Constants

		/// <summary>
		/// Root of everything that turns with the chart: its transform is the translate, scale and
		/// rotate group, and it holds the wall mesh.
		/// </summary>
		internal Model3DGroup chartModel;
		private GeometryModel3D axisModel;
		protected GeometryModel3D seriesModel;
		protected GeometryModel3D seriesProjectionModel;
		private AmbientLight ambientLight;
		private DirectionalLight diffuseLight;
		/// <summary>
		/// Set by refreshValueRamp and refreshContourRamp; they stay null until those run with a
		/// scale that passes their checks.
		/// </summary>
		protected Brush valueRamp;
		protected Brush contourRamp;
		/// <summary>
		/// Last trackball point on the unit sphere, set on press and after each move inside the
		/// disc.
		/// </summary>
		private Vector3D p0;

		/// <summary>
		/// Subscribed to fastItemsSource in the constructor and empty here; overriding it is the
		/// way to react to data source events.
		/// </summary>
		protected virtual void fastItemsSource_Event( object sender, FastItemsSourceEventArgs e )
		{
		}
	}
}
