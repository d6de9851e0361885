// Stand-in for AutoCAD (not Autodesk's code): the few geometry types the FENROTOR code uses.
// Matrix3d holds a displacement only: the stand-in models no rotation or scale of block references.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public Vector3d GetVectorTo(Point3d point) => new Vector3d(point.X - X, point.Y - Y, point.Z - Z);

        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);

        public Point3d TransformBy(Matrix3d leftSide) => new Point3d(X + leftSide.Move.X, Y + leftSide.Move.Y, Z + leftSide.Move.Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>
    /// A transformation; in the stand-in only a displacement
    /// </summary>
    public struct Matrix3d
    {
        internal Vector3d Move;

        public static Matrix3d Identity => new Matrix3d();

        public static Matrix3d Displacement(Vector3d vector) => new Matrix3d { Move = vector };
    }
}

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>
    /// The class of a database object (ObjectId.ObjectClass)
    /// </summary>
    public sealed class RXClass
    {
        internal RXClass(string name, string dxfName)
        {
            Name = name;
            DxfName = dxfName;
        }

        public string Name { get; }
        public string DxfName { get; }
    }
}
