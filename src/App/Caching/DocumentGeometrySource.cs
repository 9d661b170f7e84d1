/*
 * Two adapters implement Canopy.GeometrySource over different model containers: one looks objects
 * up by Guid in a live RhinoDoc, the other in a File3dm. Both hand back the found object's
 * geometry and its attributes through the out parameter, and neither copies nor alters what it
 * finds.
 */
using System;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.FileIO;

namespace App.Caching
{
    public class DocumentGeometrySource : Canopy.GeometrySource
    {
        private readonly RhinoDoc doc;

        public DocumentGeometrySource(RhinoDoc e)
        {
            doc = e;
        }

        public GeometryBase GetGeometry(Guid id, out ObjectAttributes attributes)
        {
            var obj = doc.Objects.FindId(id);
            // An unknown id yields null for both the returned geometry and the out attributes, so
            // callers must test the return value before using either.
            if (obj == null)
            {
                attributes = null;
                return null;
            }
            
            attributes = obj.Attributes;
            return obj.Geometry;
        }
    }

    public class File3dmGeometrySource : Canopy.GeometrySource
    {
        private readonly File3dm file;

        public File3dmGeometrySource(File3dm e)
        {
            file = e;
        }

        public GeometryBase GetGeometry(Guid id, out ObjectAttributes attributes)
        {
            // Same lookup contract as the document source: a missing id gives null geometry and
            // null attributes.
            var obj = file.Objects.FindId(id);
            if (obj == null)
            {
                attributes = null;
                return null;
            }
            
            attributes = obj.Attributes;
            return obj.Geometry;
        }
    }
}
