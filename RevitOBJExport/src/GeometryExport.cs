using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitOBJExport
{
    /// <summary>
    /// One triangulated piece of geometry of one material, with the transform that places it.
    /// Points, Normals and Uvs stay the same length once normals and UVs are calculated, because
    /// the OBJ writer gives every vertex its own texture coordinate.
    /// </summary>
    class GeometryExport
    {
        public string Identity { get; set; } = "";
        public IList<XYZ> Points { get; set; } = new List<XYZ>();
        public IList<XYZ> Normals { get; set; } = new List<XYZ>();
        public IList<UV> Uvs { get; set; } = new List<UV>();
        /// <summary>Three point indices per triangle.</summary>
        public IList<int> Indicies { get; set; } = new List<int>();
        public Transform Transform { get; set; } = Transform.Identity;
        public DistributionOfNormals DistributionOfNormals { get; set; } = DistributionOfNormals.AtEachPoint;

        /// <summary>One normal per point: the area-weighted average of its triangles' normals.</summary>
        public void CalculateNormals()
        {
            var sums = new XYZ[Points.Count];
            for (int i = 0; i < sums.Length; i++) sums[i] = XYZ.Zero;
            for (int j = 0; j + 2 < Indicies.Count; j += 3)
            {
                int a = Indicies[j], b = Indicies[j + 1], c = Indicies[j + 2];
                XYZ n = (Points[b] - Points[a]).CrossProduct(Points[c] - Points[a]);
                sums[a] += n; sums[b] += n; sums[c] += n;
            }
            Normals = new List<XYZ>(sums.Length);
            foreach (XYZ n in sums) Normals.Add(n.Normalize());
            DistributionOfNormals = DistributionOfNormals.AtEachPoint;
        }

        /// <summary>
        /// Box projection: each point takes the two coordinates across its normal's main axis
        /// (x-y for up-facing points, y-z for x-facing, x-z otherwise), optionally mirrored.
        /// Expects one normal per point.
        /// </summary>
        public void CalculateUVs(bool flipU, bool flipV)
        {
            Uvs = new List<UV>(Points.Count);
            for (int i = 0; i < Points.Count; i++)
            {
                XYZ p = Points[i], n = i < Normals.Count ? Normals[i] : XYZ.BasisZ;
                double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
                double u = az >= ax && az >= ay ? p.X : ax >= ay ? p.Y : p.X;
                double v = az >= ax && az >= ay ? p.Y : p.Z;
                Uvs.Add(new UV(flipU ? -u : u, flipV ? -v : v));
            }
        }

        /// <summary>Adds a back face for every triangle: copies of the points with reversed normals and the same UVs.</summary>
        public void MakeDoubleSided()
        {
            int n = Points.Count, count = Indicies.Count;
            for (int i = 0; i < n; i++)
            {
                Points.Add(Points[i]);
                if (i < Normals.Count) Normals.Add(-Normals[i]);
                if (i < Uvs.Count) Uvs.Add(Uvs[i]);
            }
            for (int j = 0; j + 2 < count; j += 3)
            {
                Indicies.Add(Indicies[j] + n);
                Indicies.Add(Indicies[j + 2] + n);
                Indicies.Add(Indicies[j + 1] + n);
            }
        }
    }
}
