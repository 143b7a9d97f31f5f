/*
 * Draws a 3D surface through scattered data points: each item's X and Y values are triangulated in
 * the plane, each triangle is lifted to heights taken from a value column, and a small square
 * marker is placed at every item. Property changes and data changes both funnel into
 * OnPropertyChanged or fastItemsSource_Event. These re-range the axes first and then refresh the
 * ramps, material, triangulation, mesh and markers, and each step reads what the earlier ones
 * produced. The surface and its flattened copy share one mesh and one material group, which are
 * edited in place, while all markers share their own separate mesh and material.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Infragistics.Common;
using System.Windows.Media.Media3D;
using System.Windows.Media;
using Infragistics.Common.DataSource;
using System.Windows.Controls;
using Infragistics.Controls.Charts;
using Infragistics;
using Infragistics.Common.Util;
using System.Windows.Media.TextFormatting;

namespace Infragistics.Controls.Charts
{	
    /// <summary>
	/// A ScatterSurface3D chart control.
	/// </summary>
	/// <Groups>
	/// <Group Name="Data">
	/// <Property Name="ItemsSource"/>
	/// <Property Name="XAxis"/>
	/// <Property Name="XMemberPath"/>
	/// <Property Name="YAxis"/>
	/// <Property Name="YMemberPath"/>
	/// <Property Name="ValueAxis"/>
	/// <Property Name="ValueMemberPath"/>
	/// </Group>
	/// </Groups>
	public class ScatterSurface3D : Chart3D, IScaleable
    {
        #region Constants

        /// <summary>
        /// Each constant is both the registered dependency property name and a case label in
        /// OnPropertyChanged, because the change callbacks forward args.Property.Name; the CLR
        /// property of the same name must keep matching it.
        /// </summary>
        protected const string XMemberPathPropertyName = "XMemberPath";
        protected const string YMemberPathPropertyName = "YMemberPath";
        protected const string ValueMemberPathPropertyName = "ValueMemberPath";
        protected const string ShininessPropertyName = "Shininess";
        protected const string BrushPropertyName = "Brush";
        protected const string IsChoroplethPropertyName = "IsChoropleth";
        protected const string IsIsoplethPropertyName = "IsIsopleth";

        #endregion Constants

        #region Member Variables

        /// <summary>
        /// Columns registered with fastItemsSource for the three member paths and read by item
        /// index, so item i's x, y and value all sit at index i; each is replaced when its path
        /// changes.
        /// </summary>
        private FastDoubleColumn xColumn;
        private FastDoubleColumn yColumn;
        private FastDoubleColumn valueColumn;
        /// <summary>
        /// Kept in a field so the very same delegate instance can later be unsubscribed from an old
        /// value axis; a fresh lambda would not match on removal.
        /// </summary>
        PropertyChangedEventHandler valueAxis_PropertyChanged;
        /// <summary>
        /// Triangles over item indices, built from raw X and Y data; it is null when there are too
        /// few items or the X and Y columns are missing or out of step, and then the surface mesh
        /// stays empty.
        /// </summary>
        private List<GeometryUtil.Triangle> triangulation;
        /// <summary>
        /// One square mesh, shared by every marker model.
        /// </summary>
        private MeshGeometry3D markerMesh;
        private Material markerMaterial;

        #endregion Member Variables

        #region CTor

        public ScatterSurface3D()
        {
            // Markers need their mesh and material in place before any refresh can create marker
            // models.
            initMarkers();
            // refreshMaterial reads these three children back by position: index 0 takes the value
            // ramp, 1 the contour ramp and 2 the specular highlight, so this order must not
            // change.
            MaterialGroup materialGroup = new MaterialGroup();
            materialGroup.Children.Add(new DiffuseMaterial());
            materialGroup.Children.Add(new DiffuseMaterial()
            {
                Brush = contourRamp,
                Color = Colors.White,
            });
            materialGroup.Children.Add(new SpecularMaterial());

            // The same material group is used for front and back, so both faces of each triangle
            // are drawn with the same colours.
            seriesModel = new GeometryModel3D()
            {
                Geometry = new MeshGeometry3D(),
                Material = materialGroup,
                BackMaterial = materialGroup
            };
            chartModel.Children.Add(seriesModel);
            // Shares the surface's Geometry and Material objects, so every in-place edit to the
            // mesh or materials shows here too; the transform scales Z to 0 about z = 0.0001,
            // flattening the whole surface onto that plane.
            seriesProjectionModel = new GeometryModel3D()
            {
                Geometry = seriesModel.Geometry,
                Material = seriesModel.Material,
                BackMaterial = seriesModel.BackMaterial,
                Transform = new ScaleTransform3D(1, 1, 0, 0, 0, 0.0001d)
            };
            chartModel.Children.Add(seriesProjectionModel);

            // Only a change to the value axis Colors property is handled: the value ramp is
            // rebuilt from the axis first and then copied into the material.
            valueAxis_PropertyChanged = delegate(object o, PropertyChangedEventArgs e)
            {
                switch (e.PropertyName)
                {
                    case Scale.ColorsPropertyName:
                        refreshValueRamp(ValueAxis);
                        refreshMaterial();
                        break;
                }
            };

            // Copies the current ramps and Shininess into the three materials, so they match the
            // defaults before any property changes.
            refreshMaterial();
        }

        #endregion CTor

        #region Protected Methods

        /// <summary>
        /// Picks the data item.
        /// </summary>
        /// <param name="hitPoint">Receives the picked point in data coordinates.</param>
        /// <param name="mouseposition">A <see cref="Point"/> containing the mouse position.</param>
        /// <returns><c>true</c> if picked; otherwise <c>false</c></returns>
        protected override bool pick(out Point3D hitPoint, Point mouseposition)
        {
            // Hit-tests the viewport at the mouse point and keeps the hit nearest the ray origin,
            // whatever model it belongs to; the callback returns Continue so that every hit is
            // visited.
            PointHitTestParameters hitParams = new PointHitTestParameters(mouseposition);

            // perform the hit test and cast results to RayHitTestResult
            RayHitTestResult rayResult = null;
            VisualTreeHelper.HitTest(viewport3D, null,
                delegate(HitTestResult hit) { RayHitTestResult temp = hit as RayHitTestResult;
                if (temp != null) { rayResult = rayResult == null || rayResult.DistanceToRayOrigin > temp.DistanceToRayOrigin ? temp : rayResult; } return HitTestResultBehavior.Continue; }, hitParams);

            // if the test returns a result, compute the hit point
            if (rayResult != null)
            {
                RayMeshGeometry3DHitTestResult rayMeshResult = rayResult as RayMeshGeometry3DHitTestResult;

                // Only the surface itself counts: if the nearest hit is a marker or the flattened
                // copy, the pick fails even when the surface lies behind it.
                if (rayMeshResult.ModelHit == seriesModel)
                {
                    // The hit point is in world space; inverting the chart model transform takes
                    // it back to scaled chart coordinates, and each axis then unscales one
                    // coordinate to data units.
                    Point3D hitpoint3D = chartModel.Transform.Inverse.Transform(rayMeshResult.PointHit);
                    hitPoint = new Point3D(XAxis.GetUnscaledValue(hitpoint3D.X),
                        YAxis.GetUnscaledValue(hitpoint3D.Y),
                        ValueAxis.GetUnscaledValue(hitpoint3D.Z));
                    return true;
                }
            }
            // The out parameter must be assigned on the failure path; the origin here carries no
            // meaning.
            hitPoint = new Point3D();
            return false;
        }

        protected override void refreshChartTransform()
        {
            // Marker placement uses the chart transform and ActualAspect, so the markers are
            // rebuilt after the base class has updated the transform.
            base.refreshChartTransform();
            refreshMarkers();
        }

        #endregion Protected Methods

        #region DependencyProperties


        #region XMemberPathProperty

        /// <summary>
        ///  DependencyProperty for XMemberPath.  Provides the Value property backing store for the <see cref="XMemberPath"/>
        /// </summary>
        public static DependencyProperty XMemberPathProperty = DependencyProperty.Register(
            XMemberPathPropertyName,
            typeof(string),
            typeof(ScatterSurface3D),
            new PropertyMetadata(null, delegate (DependencyObject sender, DependencyPropertyChangedEventArgs args)
            {
                ((ScatterSurface3D)sender).OnPropertyChanged(new PropertyChangedEventArgs(args.Property.Name));
            })
        );

        #endregion XMemberPathProperty

        #region YMemberPathProperty

        /// <summary>
        ///  DependencyProperty for YMemberPath.  Provides the Value property backing store for the <see cref="YMemberPath"/>
        /// </summary>
        public static DependencyProperty YMemberPathProperty = DependencyProperty.Register(
            YMemberPathPropertyName,
            typeof(string),
            typeof(ScatterSurface3D),
            new PropertyMetadata(null, delegate (DependencyObject sender, DependencyPropertyChangedEventArgs args)
            {
                ((ScatterSurface3D)sender).OnPropertyChanged(new PropertyChangedEventArgs(args.Property.Name));
            })
        );

        #endregion YMemberPathProperty

        #region ValueMemberPathProperty

        /// <summary>
        ///  DependencyProperty for ValueMemberPath.  Provides the Value property backing store for the <see cref="ValueMemberPath"/>
        /// </summary>
        public static DependencyProperty ValueMemberPathProperty = DependencyProperty.Register(
            ValueMemberPathPropertyName,
            typeof(string),
            typeof(ScatterSurface3D),
            new PropertyMetadata(null, delegate (DependencyObject sender, DependencyPropertyChangedEventArgs args)
            {
                ((ScatterSurface3D)sender).OnPropertyChanged(new PropertyChangedEventArgs(args.Property.Name));
            })
        );

        #endregion ValueMemberPathProperty

        #region ShininessProperty

        /// <summary>
        /// DependencyProperty for Shininess.  Provides the Value property backing store for the <see cref="Shininess"/>
        /// </summary>
        public static DependencyProperty ShininessProperty = DependencyProperty.Register(
                ShininessPropertyName,
                typeof(double),
                typeof(ScatterSurface3D),
            new PropertyMetadata(0.5d, delegate (DependencyObject sender, DependencyPropertyChangedEventArgs args)
            {
                ((ScatterSurface3D)sender).OnPropertyChanged(new PropertyChangedEventArgs(args.Property.Name));
            })
        );

        #endregion ShininessProperty

        #region BrushProperty

        /// <summary>
        /// DependencyProperty for Brush.  Provides the Value property backing store for the <see cref="Brush"/>
        /// </summary>
        public static DependencyProperty BrushProperty = DependencyProperty.Register(
                BrushPropertyName,
                typeof(Brush),
                typeof(ScatterSurface3D),
            new PropertyMetadata(new SolidColorBrush(Colors.LightBlue), delegate (DependencyObject sender, DependencyPropertyChangedEventArgs args)
            {
                ((ScatterSurface3D)sender).OnPropertyChanged(new PropertyChangedEventArgs(args.Property.Name));
            })
        );

        #endregion BrushProperty

        /// <summary>
        /// DependencyProperty for IsChoropleth.  Provides the Value property backing store for the <see cref="IsChoropleth"/>
        /// </summary>
        public static DependencyProperty IsChoroplethProperty = DependencyProperty.Register(
                IsChoroplethPropertyName,
                typeof(bool),
                typeof(ScatterSurface3D),
            new PropertyMetadata(true, delegate (DependencyObject sender, DependencyPropertyChangedEventArgs args)
            {
                ((ScatterSurface3D)sender).OnPropertyChanged(new PropertyChangedEventArgs(args.Property.Name));
            })
        );

        /// <summary>
        /// DependencyProperty for IsIsopleth.  Provides the Value property backing store for the <see cref="IsIsopleth"/>
        /// </summary>
        public static DependencyProperty IsIsoplethProperty = DependencyProperty.Register(
                IsIsoplethPropertyName,
                typeof(bool),
                typeof(ScatterSurface3D),
            new PropertyMetadata(true, delegate (DependencyObject sender, DependencyPropertyChangedEventArgs args)
            {
                ((ScatterSurface3D)sender).OnPropertyChanged(new PropertyChangedEventArgs(args.Property.Name));
            })
        );

        #endregion DependencyProperties

        #region Public Events

        #endregion Public Events

        #region public Properties
        /// <summary>
        /// Gets or sets the X member path.
        /// </summary>
        /// <value>A <see cref="String"/> containing the X member path.</value>
        public string XMemberPath
        {
            get { return (string)GetValue(XMemberPathProperty); }
            set { SetValue(XMemberPathProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Y member path.
        /// </summary>
        /// <value>A <see cref="String"/> containing the Y member path.</value>
        public string YMemberPath
        {
            get { return (string)GetValue(YMemberPathProperty); }
            set { SetValue(YMemberPathProperty, value); }
        }

        /// <summary>
        /// Gets or sets the value member path.
        /// </summary>
        /// <value>A <see cref="String"/> containing the value member path.</value>
        public string ValueMemberPath
        {
            get { return (string)GetValue(ValueMemberPathProperty); }
            set { SetValue(ValueMemberPathProperty, value); }
        }

        /// <summary>
        /// Gets or sets the shininess.
        /// </summary>
        /// <value>A <see cref="Double"/> containing the shininess.</value>
        public double Shininess
        {
            // refreshMaterial reads this as the opacity of the specular brush and to blend the
            // specular power; the default is 0.5.
            get { return (double)GetValue(ShininessProperty); }
            set { SetValue(ShininessProperty, value); }
        }

        /// <summary>
        /// Gets or sets the Brush.
        /// </summary>
        /// <value>A <see cref="Brush"/> containing the Brush.</value>
        public Brush Brush
        {
            get { return (Brush)GetValue(BrushProperty); }
            set { SetValue(BrushProperty, value); }
        }

        public bool IsChoropleth
        {
            get { return (bool)GetValue(IsChoroplethProperty); }
            set { SetValue(IsChoroplethProperty, value); }
        }

        public bool IsIsopleth
        {
            get { return (bool)GetValue(IsIsoplethProperty); }
            set { SetValue(IsIsoplethProperty, value); }
        }

        #endregion public Properties

        #region Protected Properties

        #endregion Protected Properties

        #region Private Methods

        #region Common

        protected override void fastItemsSource_Event(object sender, FastItemsSourceEventArgs e)
        {
            // A data change can shift every range, so all axes re-range before anything is scaled.
            if (XAxis != null)
                XAxis.DoAutoRange();
            if (YAxis != null)
                YAxis.DoAutoRange();
            if (ValueAxis != null)
                ValueAxis.DoAutoRange();

            // The ramps are rebuilt from the freshly ranged value axis before refreshMaterial
            // copies them; the triangulation must precede the mesh, which reads it, and the
            // markers come last.
            refreshContourRamp(ValueAxis);
            refreshValueRamp(ValueAxis);

            refreshAxes();
            refreshMaterial();
            refreshTriangulation();
            refreshSeriesMesh();
            refreshMarkers();
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            switch (e.PropertyName)
            {
                // The new collection goes to fastItemsSource, and then the axes re-range and the
                // triangulation and mesh are rebuilt.
                case ItemsSourcePropertyName:
                    fastItemsSource.ItemsSource = ItemsSource;
                    if (XAxis != null)
                        XAxis.DoAutoRange();
                    if (YAxis != null)
                        YAxis.DoAutoRange();
                    if (ValueAxis != null)
                        ValueAxis.DoAutoRange();
                    refreshTriangulation();
                    refreshSeriesMesh();
                    break;
                case XMemberPathPropertyName:
                    // The old column is released before the new path is registered; only the X
                    // axis re-ranges, and the triangulation is rebuilt because it is made from X
                    // values.
                    fastItemsSource.DeregisterColumn(xColumn);
                    xColumn = fastItemsSource.RegisterDoubleColumn(XMemberPath);
                    if (XAxis != null)
                        XAxis.DoAutoRange();
                    refreshAxes();
                    refreshTriangulation();
                    refreshSeriesMesh();
                    break;
                case XAxisPropertyName:
                case YAxisPropertyName:
                    // Both axis cases must arrive as PropertyChangedEventArgs<Scale>; the direct
                    // cast throws if another args type is raised under these names.
                    Scale oldAxis = ((PropertyChangedEventArgs<Scale>)e).OldValue;
                    Scale newAxis = ((PropertyChangedEventArgs<Scale>)e).NewValue;
                    // The old scale is deregistered and leaves the logical tree; the new one is
                    // registered, joins the tree and re-ranges at once.
                    if (oldAxis != null)
                    {
                        oldAxis.DeregisterScaleable(this);
                        RemoveLogicalChild(oldAxis);
                    }
                    if (newAxis != null)
                    {
                        newAxis.RegisterScaleable(this);
                        AddLogicalChild(newAxis);
                        newAxis.DoAutoRange();
                    }
                    refreshAxes();
                    refreshSeriesMesh();
                    break;
                case ValueAxisPropertyName:
                    Scale oldValueAxis = ((PropertyChangedEventArgs<Scale>)e).OldValue;
                    Scale newValueAxis = ((PropertyChangedEventArgs<Scale>)e).NewValue;
                    if (oldValueAxis != null)
                    {
                        oldValueAxis.DeregisterScaleable(this);
                        // Removing the stored delegate works because the same instance is added
                        // below; without this, the old axis would keep refreshing this chart on
                        // Colors changes.
                        oldValueAxis.PropertyChanged -= valueAxis_PropertyChanged;
                        RemoveLogicalChild(oldValueAxis);

                    }
                    if (newValueAxis != null)
                    {
                        newValueAxis.RegisterScaleable(this);
                        newValueAxis.PropertyChanged += this.valueAxis_PropertyChanged;
                        AddLogicalChild(newValueAxis);
                        newValueAxis.DoAutoRange();
                    }
                    refreshAxes();
                    // Swapping the value axis also rebuilds the value ramp and the material, since
                    // the colours come from that axis; the triangulation is left alone because it
                    // uses only X and Y.
                    refreshValueRamp(ValueAxis);
                    refreshMaterial();
                    refreshSeriesMesh();
                    break;
                case YMemberPathPropertyName:
                    // This follows the same steps as the X path case, except that refreshAxes is
                    // not called.
                    fastItemsSource.DeregisterColumn(yColumn);
                    yColumn = fastItemsSource.RegisterDoubleColumn(YMemberPath);
                    if (YAxis != null)
                        YAxis.DoAutoRange();
                    refreshTriangulation();
                    refreshSeriesMesh();
                    break;
                case ValueMemberPathPropertyName:
                    // A new value column changes heights and colours, so the value axis range,
                    // both ramps and the material are refreshed before the geometry.
                    fastItemsSource.DeregisterColumn(valueColumn);
                    valueColumn = fastItemsSource.RegisterDoubleColumn(ValueMemberPath);
                    if (ValueAxis != null)
                        ValueAxis.DoAutoRange();
                    refreshContourRamp(ValueAxis);
                    refreshValueRamp(ValueAxis);
                    refreshMaterial();
                    refreshTriangulation();
                    refreshSeriesMesh();
                    break;
                // Shininess is read by refreshMaterial; Brush shares this case and triggers the
                // same refresh, and no geometry is rebuilt.
                case ShininessPropertyName:
                case BrushPropertyName:
                    refreshMaterial();
                    break;
            }
        }

        #endregion Common

        #region IScaleable members

        /// <summary>
        /// Matches by reference in X, Y, Value order, so a scale used in two roles gets the first
        /// match: if XAxis and YAxis are the same object, it receives xColumn. Any other scale gets
        /// null.
        /// </summary>
        public FastDoubleColumn ScaleableValues(IScale scale)
        {
            if (scale == XAxis)
                return this.xColumn;
            if (scale == YAxis)
                return this.yColumn;
            if (scale == ValueAxis)
                return this.valueColumn;
            return null;
        }

        /// <summary>
        /// Only value axis changes touch the colours; any scale change re-lays out the axes and
        /// rebuilds the triangulation and mesh.
        /// </summary>
        public void ScaleChanged(IScale scale)
        {
            if (scale == ValueAxis)
            {
                refreshValueRamp(ValueAxis);
                refreshMaterial();
            }
            refreshAxes();
            refreshTriangulation();
            refreshSeriesMesh();
        }

        #endregion

        #region Utility Methods
        private void refreshMaterial()
        {
            // Relies on the constructor's material group and its three children in fixed order;
            // the casts throw if the material has a different shape.
            MaterialGroup materialGroup = (MaterialGroup)seriesModel.Material;
            DiffuseMaterial diffuseMaterialValue = (DiffuseMaterial)materialGroup.Children[0];
            DiffuseMaterial diffuseMaterialContour = (DiffuseMaterial)materialGroup.Children[1];
            SpecularMaterial specularMaterial = (SpecularMaterial)materialGroup.Children[2];
            diffuseMaterialValue.Brush = valueRamp;
            diffuseMaterialContour.Brush = this.contourRamp;
            // A new brush is created on each call; its opacity equals Shininess, so 0 hides the
            // highlight and 1 shows it as full white.
            specularMaterial.Brush = new SolidColorBrush()
            {
                Color = Colors.White,
                Opacity = Shininess
            };
            // The power blends linearly from 32 at Shininess 0 to 4 at Shininess 1; the default of
            // 0.5 gives 16 + 2 = 18.
            specularMaterial.SpecularPower = (1d - Shininess) * 32d + Shininess * 4d;
        }

        private void refreshSeriesMesh()
        {
            // The model is detached while its collections are rewritten and re-added afterwards,
            // which also moves it to the end of the chart model's children.
            chartModel.Children.Remove(seriesModel);
            MeshGeometry3D mesh = (MeshGeometry3D)seriesModel.Geometry;
            Point3DCollection positions = mesh.Positions;
            Vector3DCollection normals = mesh.Normals;
            Int32Collection indices = mesh.TriangleIndices;
            PointCollection texturecoordinates = mesh.TextureCoordinates;

            Scale xScale = XAxis;
            Scale yScale = YAxis;
            Scale zScale = ValueAxis;

            // The existing collections are cleared and refilled rather than replaced, which keeps
            // the geometry shared with the flattened copy; if any input is missing, the mesh stays
            // empty.
            positions.Clear();
            normals.Clear();
            indices.Clear();
            texturecoordinates.Clear();

            if (this.triangulation != null && this.valueColumn != null && xScale != null && yScale != null && zScale != null)
            {
                for (int i = 0; i < triangulation.Count; i++)
                {
                    // Vertices are taken as v2, v1, v0, which reverses the triangulation's winding
                    // and so decides which side WPF treats as the front face.
                    int i0 = triangulation[i].v2;
                    int i1 = triangulation[i].v1;
                    int i2 = triangulation[i].v0;
                    double z0 = zScale.GetScaledValue(valueColumn[i0]);
                    double z1 = zScale.GetScaledValue(valueColumn[i1]);
                    double z2 = zScale.GetScaledValue(valueColumn[i2]);
                    Point3D p0 = new Point3D(xScale.GetScaledValue(xColumn[i0]), yScale.GetScaledValue(yColumn[i0]), z0);
                    Point3D p1 = new Point3D(xScale.GetScaledValue(xColumn[i1]), yScale.GetScaledValue(yColumn[i1]), z1);
                    Point3D p2 = new Point3D(xScale.GetScaledValue(xColumn[i2]), yScale.GetScaledValue(yColumn[i2]), z2);
                    // One unnormalized face normal is given to all three vertices, and no vertex
                    // is reused between triangles, so each facet is lit flat.
                    Vector3D n = Vector3D.CrossProduct(p0 - p1, p1 - p2);

                    indices.Add(positions.Count); positions.Add(p0); normals.Add(n);
                    indices.Add(positions.Count); positions.Add(p1); normals.Add(n);
                    indices.Add(positions.Count); positions.Add(p2); normals.Add(n);
                    // The scaled height goes into u with v fixed at 0, so the ramp brushes vary
                    // with height; for example, scaled heights 0.2, 0.5 and 0.8 give u values of
                    // 0.2, 0.5 and 0.8 across the triangle.
                    texturecoordinates.Add(new Point(z0, 0));
                    texturecoordinates.Add(new Point(z1, 0));
                    texturecoordinates.Add(new Point(z2, 0));
                }
            }
            chartModel.Children.Add(seriesModel);
        }

        private void refreshTriangulation()
        {
            // A triangulation needs at least three items and X and Y columns whose counts match
            // the source; with two items, or with a column of another length, it becomes null. The
            // points are raw data values, not scaled ones.
            if (this.fastItemsSource.Count > 2 && xColumn != null && xColumn.Count == this.fastItemsSource.Count && yColumn != null && yColumn.Count == this.fastItemsSource.Count)
                triangulation = GeometryUtil.PointsTriangulation(
                        fastItemsSource.Count, i => new Point(xColumn[i], yColumn[i]), () => false);
            else
                triangulation = null;
        }

        private void initMarkers()
        {
            // A square 0.01 wide, centred on the origin in the XY plane and facing +Z, split into
            // triangles 0-1-2 and 0-2-3; texture v runs from 1 at the bottom edge to 0 at the top.
            markerMesh = new MeshGeometry3D();
            markerMesh.Positions.Add(new Point3D(-5e-3, -5e-3, 0));
            markerMesh.TextureCoordinates.Add(new Point(0, 1));
            markerMesh.Normals.Add(new Vector3D(0, 0, 1));
            markerMesh.Positions.Add(new Point3D(5e-3, -5e-3, 0));
            markerMesh.TextureCoordinates.Add(new Point(1, 1));
            markerMesh.Normals.Add(new Vector3D(0, 0, 1));
            markerMesh.Positions.Add(new Point3D(5e-3, 5e-3, 0));
            markerMesh.TextureCoordinates.Add(new Point(1, 0));
            markerMesh.Normals.Add(new Vector3D(0, 0, 1));
            markerMesh.Positions.Add(new Point3D(-5e-3, 5e-3, 0));
            markerMesh.TextureCoordinates.Add(new Point(0, 0));
            markerMesh.Normals.Add(new Vector3D(0, 0, 1));
            markerMesh.TriangleIndices.Add(0);
            markerMesh.TriangleIndices.Add(1);
            markerMesh.TriangleIndices.Add(2);
            markerMesh.TriangleIndices.Add(0);
            markerMesh.TriangleIndices.Add(2);
            markerMesh.TriangleIndices.Add(3);

            markerMaterial = new DiffuseMaterial(new SolidColorBrush(Colors.LightBlue));
        }

        /// <summary>
        /// Holds one model per item, at the same index as its item; each model is also a child of
        /// the chart model.
        /// </summary>
        private List<GeometryModel3D> markers = new List<GeometryModel3D>();

        private void refreshMarker(int index)
        {
            Transform3DGroup viewportTransform = (Transform3DGroup)chartModel.Transform;
            GeometryModel3D m = this.markers[index];

            // The rotate, scale and translate slots are created once; later calls overwrite each
            // slot by index, so this order fixes the order in which they apply.
            Transform3DGroup gm = m.Transform as Transform3DGroup;
            if (gm == null)
            {
                gm = new Transform3DGroup();
                gm.Children.Add(new RotateTransform3D());
                gm.Children.Add(new ScaleTransform3D());
                gm.Children.Add(new TranslateTransform3D());

                m.Transform = gm;
            }
            // The first slot takes the inverse of the chart transform's third child, undoing that
            // transform for the marker; this requires the chart transform to be a group with at
            // least three children.
            gm.Children[0] = (Transform3D)viewportTransform.Children[2].Inverse;
            // With an ActualAspect.X of 2, the 0.01-wide square becomes 0.005 wide before the
            // chart transform applies.
            gm.Children[1] = new ScaleTransform3D(1 / this.ActualAspect.X, 1 / this.ActualAspect.Y, 1);

            Scale xScale = XAxis;
            Scale yScale = YAxis;
            Scale zScale = ValueAxis;

            // If any scale or column is missing, the translate slot keeps its previous value,
            // which for a new marker is the identity placeholder.
            if (xScale != null && yScale != null && zScale != null && xColumn != null && yColumn != null && valueColumn != null)
            {
                double x = xScale.GetScaledValue(this.xColumn[index]);
                double y = yScale.GetScaledValue(this.yColumn[index]);
                double z = zScale.GetScaledValue(this.valueColumn[index]);
                gm.Children[2] = new TranslateTransform3D(x, y, z);
            }
        }

        private void refreshMarkers()
        {
            // Surplus markers are removed from the end, from both the chart model and the list,
            // and then missing ones are added sharing the one mesh and material; for example, 5
            // markers and 3 items remove indices 4 and 3.
            while (this.markers.Count > this.fastItemsSource.Count)
            {
                chartModel.Children.Remove(this.markers[this.markers.Count - 1]);
                this.markers.RemoveAt(this.markers.Count - 1);
            }

            while (this.markers.Count < this.fastItemsSource.Count)
            {
                GeometryModel3D m = new GeometryModel3D();
                m.Material = this.markerMaterial;
                m.Geometry = this.markerMesh;
                this.chartModel.Children.Add(m);
                this.markers.Add(m);
            }

            // Every marker is repositioned, not only the new ones, since the scales or the
            // transform may have changed.
            for (int i = 0; i < this.markers.Count; i++)
            {
                this.refreshMarker(i);
            }
        }
        #endregion Utility Methods

        #endregion Private Methods
    }
}
