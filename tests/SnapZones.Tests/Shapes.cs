using System;
using System.Collections.Generic;
using System.IO;

using OSGeo.OGR;

// the windows of the tests share one display, so the tests run one at a time
[assembly: Xunit.CollectionBehavior( DisableTestParallelization = true )]

namespace SnapZones.Tests
{
	// Writes the input shapefiles through GDAL, runs SnapForm on them, and reads the outputs back.
	public static class Shapes
	{
		public const double METERSPERDEGREELAT = 111118.751599974;
		public const double MILESTOMETERS = 1609.344;

		// a zone row: ZoneSurvID, SurvDate, SegNum, Zone, ZoneLen, SCAT_Oilin, ESIType, then "x y,x y,..."
		public static string[] Zone( string id, string date, string segNum, string category, string esi, string coordinates )
		{
			return new string[] { id, date, segNum, id, "100", category, esi, coordinates };
		}

		// a segment row: SegNum, Length_m, Shoreline, PARENT_ID, then "x y,x y,..."
		public static string[] Segment( string segNum, string parentId, string coordinates )
		{
			return new string[] { segNum, "1000", "10A", parentId, coordinates };
		}

		public static string Folder( string[][] zones, string[][] segments )
		{
			string directory = Path.Combine( Path.GetTempPath(), "snapzones-" + Guid.NewGuid().ToString( "N" ) );
			Write( Path.Combine( directory, "zones_current", "zones.shp" ), new string[] { "ZoneSurvID", "SurvDate", "SegNum", "Zone", "ZoneLen", "SCAT_Oilin", "ESIType" }, zones );
			Write( Path.Combine( directory, "segments_current", "segments.shp" ), new string[] { "SegNum", "Length_m", "Shoreline", "PARENT_ID" }, segments );
			return directory;
		}

		public static void Write( string path, string[] fields, string[][] rows )
		{
			Directory.CreateDirectory( Path.GetDirectoryName( path ) );
			Ogr.RegisterAll();
			DataSource ds = Ogr.GetDriverByName( "ESRI Shapefile" ).CreateDataSource( path, null );
			Layer layer = ds.CreateLayer( Path.GetFileNameWithoutExtension( path ), null, wkbGeometryType.wkbLineString, null );
			foreach( string field in fields )
			{
				layer.CreateField( new FieldDefn( field, FieldType.OFTString ), 1 );
			}
			foreach( string[] row in rows )
			{
				Feature feature = new Feature( layer.GetLayerDefn() );
				for( int i = 0; i < fields.Length; i++ )
				{
					feature.SetField( fields[i], row[i] );
				}
				Geometry line = new Geometry( wkbGeometryType.wkbLineString );
				foreach( string point in row[fields.Length].Split( ',' ) )
				{
					string[] xy = point.Trim().Split( ' ' );
					line.AddPoint_2D( Double.Parse( xy[0] ), Double.Parse( xy[1] ) );
				}
				feature.SetGeometry( line );
				layer.CreateFeature( feature );
			}
			ds.Dispose();
		}

		// opens the main window, fills it in and presses Run, as a user does
		public static SnapForm Run( string directory, decimal maxSnapDistanceMeters = 10 )
		{
			SnapForm form = new SnapForm();
			form.Show();
			form.directoryTextBox.Text = directory;
			form.maxSnapDistanceMeters.Value = maxSnapDistanceMeters;
			form.runButton.PerformClick();
			return form;
		}

		// the text of the one output file that the pattern matches, with its line ends as "\n"
		public static string Output( string directory, string pattern )
		{
			string[] files = Directory.GetFiles( directory, pattern );
			if( files.Length != 1 )
			{
				throw new Exception( files.Length + " files match " + pattern );
			}
			return File.ReadAllText( files[0] ).Replace( "\r\n", "\n" );
		}

		// the features of a shapefile as field name to value, read back through GDAL
		public static List<Dictionary<string, string>> Read( string path )
		{
			List<Dictionary<string, string>> features = new List<Dictionary<string, string>>();
			Layer layer = Ogr.Open( path, 0 ).GetLayerByIndex( 0 );
			FeatureDefn defn = layer.GetLayerDefn();
			for( int i = 0; i < layer.GetFeatureCount( 1 ); i++ )
			{
				Feature feature = layer.GetFeature( i );
				Dictionary<string, string> values = new Dictionary<string, string>();
				for( int iField = 0; iField < feature.GetFieldCount(); iField++ )
				{
					values[defn.GetFieldDefn( iField ).GetNameRef()] = feature.GetFieldAsString( iField );
				}
				features.Add( values );
			}
			return features;
		}

		public static string Miles( double meters )
		{
			return ( meters / MILESTOMETERS ).ToString( "0.000" );
		}
	}
}
