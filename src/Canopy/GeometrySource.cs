using System;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Canopy
{
    /// <summary>Where CurveHelper reads an object's geometry from: the open document or a .3dm file.</summary>
    public interface GeometrySource
    {
        GeometryBase GetGeometry(Guid id, out ObjectAttributes attributes);
    }
}
