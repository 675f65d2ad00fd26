using System;

namespace Kerbcast
{
    /// <summary>
    /// Body-fixed axes, gravity and spin of one body, read at one UT.
    /// </summary>
    internal struct KinematicsBody
    {
        public bool Known;
        public double Mu;
        public double Radius;
        public DVec3 AxisX, AxisY, AxisZ; // body frame expressed in world axes, at AxesUt
        public double SpinDegPerS;        // 0 = non-rotating
        public double AxesUt;             // UT the axes were evaluated at

        /// <summary>
        /// Body-relative surface position and velocity at a UT, with the body's spin
        /// applied about the Z axis since AxesUt.
        /// </summary>
        public DVec3 SurfaceAt(double latitudeDeg, double longitudeDeg, double altitudeM, double ut, out DVec3 velocity)
        {
            double lat = latitudeDeg * Kinematics.Deg2Rad;
            double lon = longitudeDeg * Kinematics.Deg2Rad;
            double r = Radius + altitudeM;
            double c = Math.Cos(lat);
            DVec3 offset = AxisX * (c * Math.Cos(lon) * r)
                         + AxisY * (c * Math.Sin(lon) * r)
                         + AxisZ * (Math.Sin(lat) * r);
            double w = SpinDegPerS * Kinematics.Deg2Rad;
            // Spin angle since AxesUt. For example, 0.01 deg/s over 100 s turns the offset by 1
            // degree; with SpinDegPerS 0 the offset is left as is.
            double a = w * (ut - AxesUt);
            double ca = Math.Cos(a), sa = Math.Sin(a);
            // Rotates only the AxisX and AxisY components, which is a turn about the spin axis AxisZ.
            double ox = DVec3.Dot(offset, AxisX), oy = DVec3.Dot(offset, AxisY);
            double px = ox * ca - oy * sa, py = ox * sa + oy * ca;
            DVec3 position = offset + AxisX * (px - ox) + AxisY * (py - oy);
            // Surface velocity is the spin rate crossed with the position about AxisZ. It is zero for
            // a body with no spin.
            velocity = AxisX * (-w * py) + AxisY * (w * px);
            return position;
        }

        /// <summary>
        /// The inverse lookup, for reading a recorded pose back in body-fixed coordinates.
        /// </summary>
        public void LatLonOf(DVec3 position, double ut, out double latitudeDeg, out double longitudeDeg)
        {
            // Uses the negative of SurfaceAt's angle, so a position made there at the same UT maps
            // back to its latitude and longitude.
            double a = -SpinDegPerS * Kinematics.Deg2Rad * (ut - AxesUt);
            double ca = Math.Cos(a), sa = Math.Sin(a);
            double x0 = DVec3.Dot(position, AxisX), y0 = DVec3.Dot(position, AxisY), z = DVec3.Dot(position, AxisZ);
            double x = x0 * ca - y0 * sa, y = x0 * sa + y0 * ca;
            // Atan2 keeps latitude within [-90, 90] and longitude within [-180, 180], even on the
            // axis.
            latitudeDeg = Math.Atan2(z, Math.Sqrt(x * x + y * y)) / Kinematics.Deg2Rad;
            longitudeDeg = Math.Atan2(y, x) / Kinematics.Deg2Rad;
        }
    }
}
