/*
 * Maps equirectangular u,v to a direction, with u spanning longitude -π to π and v spanning the
 * polar angle 0 to π. For example, u = v = 0.5 gives (1, 0, 0). NoteDirectionToForwardConvention
 * negates the Y and Z components.
 */
using System;

namespace ShalePlugin.Core
{
    public static class ShalePanoramaProjection
    {
        public static ShaleVector3 NoteDirectionToForwardConvention(ShaleVector3 storedDirection)
        {
            return new ShaleVector3(storedDirection.X, -storedDirection.Y, -storedDirection.Z);
        }

        public static ShaleVector3 EquirectUVToDirection(double u, double v)
        {
            double longitude = u * 2d * Math.PI - Math.PI;
            double polar = v * Math.PI;
            double sinPolar = Math.Sin(polar);
            // v = 0 gives y = -1 and v = 1 gives y = 1.
            double y = -Math.Cos(polar);
            double x = sinPolar * Math.Cos(longitude);
            double z = -sinPolar * Math.Sin(longitude);
            return new ShaleVector3(x, y, z);
        }
    }
}
