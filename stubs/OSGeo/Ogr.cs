// A stand-in for GDAL's C# binding that calls GDAL's C library (libgdal.so.32) through its OGR C
// API; it holds only the types and members that SnapZones calls.
using System;
using System.Runtime.InteropServices;

using OSGeo.OSR;

namespace OSGeo.OGR
{
	public enum wkbGeometryType
	{
		wkbLineString = 2,
		wkbMultiLineString = 5
	}

	public enum FieldType
	{
		OFTInteger = 0,
		OFTIntegerList = 1,
		OFTReal = 2,
		OFTRealList = 3,
		OFTString = 4,
		OFTStringList = 5
	}

	internal static class Native
	{
		private const string Lib = "libgdal.so.32";

		[DllImport( Lib )] public static extern void OGRRegisterAll();
		[DllImport( Lib )] public static extern IntPtr OGROpen( string name, int update, IntPtr driver );
		[DllImport( Lib )] public static extern IntPtr OGRGetDriverByName( string name );
		[DllImport( Lib )] public static extern IntPtr OGR_Dr_CreateDataSource( IntPtr driver, string name, string[] options );
		[DllImport( Lib )] public static extern void OGR_DS_Destroy( IntPtr ds );
		[DllImport( Lib )] public static extern IntPtr OGR_DS_GetLayer( IntPtr ds, int index );
		[DllImport( Lib )] public static extern IntPtr OGR_DS_CreateLayer( IntPtr ds, string name, IntPtr srs, int type, string[] options );
		[DllImport( Lib )] public static extern IntPtr OGR_L_GetLayerDefn( IntPtr layer );
		[DllImport( Lib )] public static extern IntPtr OGR_L_GetSpatialRef( IntPtr layer );
		[DllImport( Lib )] public static extern long OGR_L_GetFeatureCount( IntPtr layer, int force );
		[DllImport( Lib )] public static extern IntPtr OGR_L_GetFeature( IntPtr layer, long fid );
		[DllImport( Lib )] public static extern int OGR_L_CreateField( IntPtr layer, IntPtr field, int approxOK );
		[DllImport( Lib )] public static extern int OGR_L_CreateFeature( IntPtr layer, IntPtr feature );
		[DllImport( Lib )] public static extern IntPtr OGR_FD_GetName( IntPtr defn );
		[DllImport( Lib )] public static extern IntPtr OGR_FD_GetFieldDefn( IntPtr defn, int index );
		[DllImport( Lib )] public static extern IntPtr OGR_Fld_Create( string name, int type );
		[DllImport( Lib )] public static extern IntPtr OGR_Fld_GetNameRef( IntPtr field );
		[DllImport( Lib )] public static extern int OGR_Fld_GetType( IntPtr field );
		[DllImport( Lib )] public static extern void OGR_Fld_SetWidth( IntPtr field, int width );
		[DllImport( Lib )] public static extern void OGR_Fld_SetPrecision( IntPtr field, int precision );
		[DllImport( Lib )] public static extern IntPtr OGR_F_Create( IntPtr defn );
		[DllImport( Lib )] public static extern void OGR_F_Destroy( IntPtr feature );
		[DllImport( Lib )] public static extern int OGR_F_GetFieldCount( IntPtr feature );
		[DllImport( Lib )] public static extern int OGR_F_IsFieldSet( IntPtr feature, int index );
		[DllImport( Lib )] public static extern IntPtr OGR_F_GetFieldAsString( IntPtr feature, int index );
		[DllImport( Lib )] public static extern int OGR_F_GetFieldIndex( IntPtr feature, string name );
		[DllImport( Lib )] public static extern void OGR_F_SetFieldString( IntPtr feature, int index, string value );
		[DllImport( Lib )] public static extern void OGR_F_SetFieldInteger( IntPtr feature, int index, int value );
		[DllImport( Lib )] public static extern void OGR_F_SetFieldDouble( IntPtr feature, int index, double value );
		[DllImport( Lib )] public static extern IntPtr OGR_F_GetGeometryRef( IntPtr feature );
		[DllImport( Lib )] public static extern int OGR_F_SetGeometry( IntPtr feature, IntPtr geometry );
		[DllImport( Lib )] public static extern IntPtr OGR_G_CreateGeometry( int type );
		[DllImport( Lib )] public static extern int OGR_G_GetGeometryType( IntPtr geometry );
		[DllImport( Lib )] public static extern int OGR_G_GetPointCount( IntPtr geometry );
		[DllImport( Lib )] public static extern double OGR_G_GetX( IntPtr geometry, int index );
		[DllImport( Lib )] public static extern double OGR_G_GetY( IntPtr geometry, int index );
		[DllImport( Lib )] public static extern int OGR_G_GetGeometryCount( IntPtr geometry );
		[DllImport( Lib )] public static extern IntPtr OGR_G_GetGeometryRef( IntPtr geometry, int index );
		[DllImport( Lib )] public static extern void OGR_G_AddPoint_2D( IntPtr geometry, double x, double y );

		// GDAL takes a string list as a null-terminated array of strings.
		public static string[] ToList( string[] options )
		{
			if( options == null )
			{
				return null;
			}
			string[] list = new string[options.Length + 1];
			options.CopyTo( list, 0 );
			return list;
		}
	}

	public static class Ogr
	{
		public static void RegisterAll()
		{
			Native.OGRRegisterAll();
		}

		public static DataSource Open( string path, int update )
		{
			IntPtr handle = Native.OGROpen( path, update, IntPtr.Zero );
			return handle == IntPtr.Zero ? null : new DataSource( handle );
		}

		public static Driver GetDriverByName( string name )
		{
			IntPtr handle = Native.OGRGetDriverByName( name );
			return handle == IntPtr.Zero ? null : new Driver( handle );
		}
	}

	public class Driver
	{
		private IntPtr handle;

		internal Driver( IntPtr handle )
		{
			this.handle = handle;
		}

		public DataSource CreateDataSource( string path, string[] options )
		{
			IntPtr ds = Native.OGR_Dr_CreateDataSource( handle, path, Native.ToList( options ) );
			return ds == IntPtr.Zero ? null : new DataSource( ds );
		}
	}

	public class DataSource : IDisposable
	{
		private IntPtr handle;

		internal DataSource( IntPtr handle )
		{
			this.handle = handle;
		}

		public Layer GetLayerByIndex( int index )
		{
			IntPtr layer = Native.OGR_DS_GetLayer( handle, index );
			return layer == IntPtr.Zero ? null : new Layer( layer );
		}

		public Layer CreateLayer( string name, SpatialReference srs, wkbGeometryType geometryType, string[] options )
		{
			IntPtr layer = Native.OGR_DS_CreateLayer( handle, name, srs == null ? IntPtr.Zero : srs.Handle, (int)geometryType, Native.ToList( options ) );
			return layer == IntPtr.Zero ? null : new Layer( layer );
		}

		// closing the data source writes what was created in it to disk
		public void Dispose()
		{
			if( handle != IntPtr.Zero )
			{
				Native.OGR_DS_Destroy( handle );
				handle = IntPtr.Zero;
			}
		}
	}

	public class Layer
	{
		private IntPtr handle;

		internal Layer( IntPtr handle )
		{
			this.handle = handle;
		}

		public FeatureDefn GetLayerDefn()
		{
			return new FeatureDefn( Native.OGR_L_GetLayerDefn( handle ) );
		}

		public SpatialReference GetSpatialRef()
		{
			IntPtr srs = Native.OGR_L_GetSpatialRef( handle );
			return srs == IntPtr.Zero ? null : new SpatialReference( srs );
		}

		public int GetFeatureCount( int force )
		{
			return (int)Native.OGR_L_GetFeatureCount( handle, force );
		}

		public Feature GetFeature( int fid )
		{
			IntPtr feature = Native.OGR_L_GetFeature( handle, fid );
			return feature == IntPtr.Zero ? null : new Feature( feature );
		}

		public int CreateField( FieldDefn fieldDefn, int approxOK )
		{
			return Native.OGR_L_CreateField( handle, fieldDefn.Handle, approxOK );
		}

		public int CreateFeature( Feature feature )
		{
			return Native.OGR_L_CreateFeature( handle, feature.Handle );
		}
	}

	public class FeatureDefn
	{
		internal IntPtr Handle;

		internal FeatureDefn( IntPtr handle )
		{
			Handle = handle;
		}

		public string GetName()
		{
			return Marshal.PtrToStringAnsi( Native.OGR_FD_GetName( Handle ) );
		}

		public FieldDefn GetFieldDefn( int index )
		{
			return new FieldDefn( Native.OGR_FD_GetFieldDefn( Handle, index ) );
		}
	}

	/// <summary>
	/// This stub has no Dispose or finalizer, so a definition made by the public constructor is
	/// never passed to a destroy function. In GDAL's binding, FieldDefn is IDisposable and frees a
	/// definition it owns.
	/// </summary>
	public class FieldDefn
	{
		internal IntPtr Handle;

		internal FieldDefn( IntPtr handle )
		{
			Handle = handle;
		}

		public FieldDefn( string name, FieldType fieldType )
		{
			Handle = Native.OGR_Fld_Create( name, (int)fieldType );
		}

		public string GetNameRef()
		{
			return Marshal.PtrToStringAnsi( Native.OGR_Fld_GetNameRef( Handle ) );
		}

		public FieldType GetFieldType()
		{
			return (FieldType)Native.OGR_Fld_GetType( Handle );
		}

		public void SetWidth( int width )
		{
			Native.OGR_Fld_SetWidth( Handle, width );
		}

		public void SetPrecision( int precision )
		{
			Native.OGR_Fld_SetPrecision( Handle, precision );
		}
	}

	public class Feature : IDisposable
	{
		internal IntPtr Handle;

		internal Feature( IntPtr handle )
		{
			Handle = handle;
		}

		public Feature( FeatureDefn featureDefn )
		{
			Handle = Native.OGR_F_Create( featureDefn.Handle );
		}

		public int GetFieldCount()
		{
			return Native.OGR_F_GetFieldCount( Handle );
		}

		public bool IsFieldSet( int index )
		{
			return Native.OGR_F_IsFieldSet( Handle, index ) != 0;
		}

		public string GetFieldAsString( int index )
		{
			return Marshal.PtrToStringAnsi( Native.OGR_F_GetFieldAsString( Handle, index ) );
		}

		/// <summary>
		/// These three setters pass the index from OGR_F_GetFieldIndex straight on, so a name that
		/// is not found sends -1 to the setter. GDAL's binding checks for -1, reports the error
		/// through CPLError and sets nothing.
		/// </summary>
		public void SetField( string fieldName, string value )
		{
			Native.OGR_F_SetFieldString( Handle, Native.OGR_F_GetFieldIndex( Handle, fieldName ), value );
		}

		public void SetField( string fieldName, int value )
		{
			Native.OGR_F_SetFieldInteger( Handle, Native.OGR_F_GetFieldIndex( Handle, fieldName ), value );
		}

		public void SetField( string fieldName, double value )
		{
			Native.OGR_F_SetFieldDouble( Handle, Native.OGR_F_GetFieldIndex( Handle, fieldName ), value );
		}

		public Geometry GetGeometryRef()
		{
			IntPtr geometry = Native.OGR_F_GetGeometryRef( Handle );
			return geometry == IntPtr.Zero ? null : new Geometry( geometry );
		}

		// GDAL copies the geometry into the feature
		public int SetGeometry( Geometry geometry )
		{
			return Native.OGR_F_SetGeometry( Handle, geometry.Handle );
		}

		public void Dispose()
		{
			if( Handle != IntPtr.Zero )
			{
				Native.OGR_F_Destroy( Handle );
				Handle = IntPtr.Zero;
			}
		}
	}

	/// <summary>
	/// This stub has no Dispose or finalizer, so a geometry built by the public constructor is
	/// never destroyed by it. In GDAL's binding, Geometry is IDisposable and frees a geometry it
	/// owns. SetGeometry only copies the geometry into the feature.
	/// </summary>
	public class Geometry
	{
		internal IntPtr Handle;

		internal Geometry( IntPtr handle )
		{
			Handle = handle;
		}

		public Geometry( wkbGeometryType type )
		{
			Handle = Native.OGR_G_CreateGeometry( (int)type );
		}

		public wkbGeometryType GetGeometryType()
		{
			return (wkbGeometryType)Native.OGR_G_GetGeometryType( Handle );
		}

		public int GetPointCount()
		{
			return Native.OGR_G_GetPointCount( Handle );
		}

		public double GetX( int index )
		{
			return Native.OGR_G_GetX( Handle, index );
		}

		public double GetY( int index )
		{
			return Native.OGR_G_GetY( Handle, index );
		}

		public int GetGeometryCount()
		{
			return Native.OGR_G_GetGeometryCount( Handle );
		}

		public Geometry GetGeometryRef( int index )
		{
			IntPtr geometry = Native.OGR_G_GetGeometryRef( Handle, index );
			return geometry == IntPtr.Zero ? null : new Geometry( geometry );
		}

		public void AddPoint_2D( double x, double y )
		{
			Native.OGR_G_AddPoint_2D( Handle, x, y );
		}
	}
}
