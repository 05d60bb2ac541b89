// A stand-in for GDAL's C# binding that calls GDAL's C library (libgdal.so.32); it holds only
// what SnapZones calls.
using System;

namespace OSGeo.OSR
{
	public class SpatialReference
	{
		internal IntPtr Handle;

		internal SpatialReference( IntPtr handle )
		{
			Handle = handle;
		}
	}
}
