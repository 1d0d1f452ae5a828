// Stand-in for the KDTree library (a k-d tree): the same calls answered by a linear scan over the
// points. Queries only read, so they may run on several threads at once.
using System;
using System.Collections.Generic;

namespace KDTree
{
    public class KDTree<T>
    {
        readonly int dimensions;
        readonly List<double[]> points = new List<double[]>();
        readonly List<T> values = new List<T>();

        public KDTree(int dimensions)
        {
            this.dimensions = dimensions;
        }

        public void AddPoint(double[] point, T value)
        {
            if (point.Length != dimensions)
            {
                throw new ArgumentException("KDTree: the point has " + point.Length + " coordinates, the tree " + dimensions);
            }
            points.Add((double[])point.Clone());
            values.Add(value);
        }

        /// <summary>
        /// The values whose points lie within squared distance threshold of point, nearest first
        /// (ties in the order they were added), at most maxReturned of them. The caller passes the
        /// query as floats (a Vector3's coordinates) and the stored points as doubles.
        /// </summary>
        public IEnumerable<T> NearestNeighbors(float[] point, int maxReturned, double threshold)
        {
            List<(double distance, int index)> found = new List<(double, int)>();
            for (int i = 0; i < points.Count; i++)
            {
                double[] p = points[i];
                double d = 0;
                for (int k = 0; k < dimensions; k++)
                {
                    double delta = p[k] - (double)point[k];
                    d += delta * delta;
                }
                if (d <= threshold)
                {
                    found.Add((d, i));
                }
            }
            found.Sort((a, b) => a.distance != b.distance ? a.distance.CompareTo(b.distance) : a.index.CompareTo(b.index));
            List<T> nearest = new List<T>();
            for (int i = 0; i < found.Count && i < maxReturned; i++)
            {
                nearest.Add(values[found[i].index]);
            }
            return nearest;
        }
    }
}
