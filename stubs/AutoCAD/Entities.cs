// Stands in for AutoCAD (Autodesk.AutoCAD.DatabaseServices entities): the host can't be had here.
// Extents come from each entity's defining points; a transform moves those points.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddExtents(Extents3d src)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, src.MinPoint.X), Math.Min(MinPoint.Y, src.MinPoint.Y), Math.Min(MinPoint.Z, src.MinPoint.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, src.MaxPoint.X), Math.Max(MaxPoint.Y, src.MaxPoint.Y), Math.Max(MaxPoint.Z, src.MaxPoint.Z));
        }

        internal static Extents3d Of(IEnumerable<Point3d> points)
        {
            var all = points.ToList();
            var ext = new Extents3d(all[0], all[0]);
            foreach (var p in all) ext.AddExtents(new Extents3d(p, p));
            return ext;
        }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";

        public virtual Extents3d GeometricExtents => Extents3d.Of(DefiningPoints());

        public void TransformBy(Matrix3d transform) => Move(p => p.TransformBy(transform));

        internal abstract IEnumerable<Point3d> DefiningPoints();
        private protected abstract void Move(Func<Point3d, Point3d> map);
    }

    public sealed class Line : Entity
    {
        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }

        internal override IEnumerable<Point3d> DefiningPoints() => new[] { StartPoint, EndPoint };
        private protected override void Move(Func<Point3d, Point3d> map)
        {
            StartPoint = map(StartPoint);
            EndPoint = map(EndPoint);
        }
    }

    public sealed class Circle : Entity
    {
        public Circle(Point3d center, Vector3d normal, double radius)
        {
            // The normal is dropped, so circles always lie in the XY plane and their extents are
            // taken in it, while AutoCAD keeps the normal.
            Center = center;
            Radius = radius;
        }

        public Point3d Center { get; set; }
        public double Radius { get; set; }

        internal override IEnumerable<Point3d> DefiningPoints()
            => new[] { Center + new Vector3d(-Radius, -Radius, 0), Center + new Vector3d(Radius, Radius, 0) };
        private protected override void Move(Func<Point3d, Point3d> map) => Center = map(Center);
    }

    public sealed class Polyline : Entity
    {
        private List<Point2d> _vertices = new List<Point2d>();

        public bool Closed { get; set; }

        /// <summary>
        /// Bulge and widths are ignored, so arc segments count as straight in the extents, while
        /// AutoCAD keeps them.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
            => _vertices.Insert(index, pt);

        public Point2d GetPoint2dAt(int index) => _vertices[index];

        public override object Clone()
        {
            var copy = (Polyline)base.Clone();
            copy._vertices = new List<Point2d>(_vertices);
            return copy;
        }

        internal override IEnumerable<Point3d> DefiningPoints() => _vertices.Select(v => new Point3d(v.X, v.Y, 0));
        private protected override void Move(Func<Point3d, Point3d> map)
            => _vertices = DefiningPoints().Select(map).Select(p => new Point2d(p.X, p.Y)).ToList();
    }

    /// <summary>Text extents are estimated: each character 0.6 of the height wide.</summary>
    public sealed class DBText : Entity
    {
        public Point3d Position { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;

        internal override IEnumerable<Point3d> DefiningPoints()
            => new[] { Position, Position + new Vector3d(0.6 * Height * Math.Max(1, TextString.Length), Height, 0) };
        private protected override void Move(Func<Point3d, Point3d> map) => Position = map(Position);
    }

    public sealed class AlignedDimension : Entity
    {
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        {
            XLine1Point = xLine1Point;
            XLine2Point = xLine2Point;
            DimLinePoint = dimLinePoint;
            DimensionText = dimText;
            DimensionStyle = dimStyle;
        }

        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public string DimensionText { get; set; }
        public ObjectId DimensionStyle { get; set; }

        /// <summary>
        /// The extents cover only the three given points, while AutoCAD's also take in the
        /// dimension text and arrowheads.
        /// </summary>
        internal override IEnumerable<Point3d> DefiningPoints() => new[] { XLine1Point, XLine2Point, DimLinePoint };
        private protected override void Move(Func<Point3d, Point3d> map)
        {
            XLine1Point = map(XLine1Point);
            XLine2Point = map(XLine2Point);
            DimLinePoint = map(DimLinePoint);
        }
    }

    /// <summary>Its extents are those of the definition's entities, scaled and placed.</summary>
    public sealed class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1, 1, 1);
        public string Name => ((BlockTableRecord)BlockTableRecord.Target).Name;

        internal override IEnumerable<Point3d> DefiningPoints()
        {
            var points = ((BlockTableRecord)BlockTableRecord.Target).Cast<ObjectId>()
                .SelectMany(id => ((Entity)id.Target).DefiningPoints())
                .Select(p => new Point3d(Position.X + p.X * ScaleFactors.X, Position.Y + p.Y * ScaleFactors.Y,
                    Position.Z + p.Z * ScaleFactors.Z))
                .ToList();
            return points.Count > 0 ? points : new List<Point3d> { Position };
        }

        private protected override void Move(Func<Point3d, Point3d> map) => Position = map(Position);
    }
}
