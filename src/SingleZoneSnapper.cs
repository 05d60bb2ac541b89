/*
 * Snaps surveyed oiled shoreline zones onto shoreline segment lines and totals the snapped length
 * under several oiling and NOO-handling rules. RunSingleSnapping drives a fixed order: read the
 * one zone shapefile and the one segment shapefile with OGR, copy zones of child segments onto
 * their parent segments, densify each segment's lines, insert zone vertices into the densified
 * lines (pass 1), then walk each zone piece along its segment and record every covered segment
 * piece in four keyed dictionaries (pass 2). Each dictionary is then summed into per-segment,
 * per-habitat, per-category and per-county tables and written to its own report file, a MapInfo
 * interchange file and a shapefile. All parsed zones, segments and dictionaries live in instance
 * fields shared by these steps, so the order matters: pass 2 only accepts zone points within
 * maximumSnapDistanceMeters of a segment vertex, and pass 1 is what puts such vertices there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using OSGeo.OGR;
using OSGeo.OSR;

namespace SnapZones
{
	/// <summary>
	/// Holds all state of one snapping run in instance fields; none of the lists, maps or pots are
	/// cleared by the methods here, so everything read or computed stays for the life of the
	/// instance.
	/// </summary>
	public class SingleZoneSnapper
	{
		private const double MILESPERDEGREELAT = 69.0459911616;
		/// <summary>
		/// Meters divided by this give statute miles, e.g. 3218.688 m / 1609.344 = 2.000 mi in the
		/// report totals.
		/// </summary>
		private const double MILESTOMETERS = 1609.344;
		/// <summary>
		/// Multiplies a length measured in latitude degrees into meters;
		/// MyDistBetweenPointsInMeters first scales longitude differences into latitude degrees so
		/// one factor serves both axes.
		/// </summary>
		private const double METERSPERDEGREELAT = 111118.751599974;

		//
		// DATA MEMBERS
		//

		private List<SnapSegment> gisSegments = new List<SnapSegment>();
		/// <summary>
		/// Keyed by SegNum after LALP renaming; the first segment with a given name wins and later
		/// ones are logged and dropped, so this map and gisSegments hold the same SnapSegment
		/// objects.
		/// </summary>
		private Dictionary<string, SnapSegment> gisSegmentsByName = new Dictionary<string, SnapSegment>();
		/// <summary>
		/// Segments whose Length_m attribute is 0.0, including those where the field is unset and
		/// the double keeps its default.
		/// </summary>
		private List<SnapSegment> gisSegmentsZeroLength = new List<SnapSegment>();

		private List<SnapZone> gisZones = new List<SnapZone>(); // all zones that were read (oiled and not-oiled)
		private List<SnapZone> gisZonesZeroLength = new List<SnapZone>(); // zones with no length
		/// <summary>
		/// Zones whose Zone field was empty or unset; parent copies made by
		/// DuplicateChildZonesToParents are added here as well.
		/// </summary>
		private List<SnapZone> gisZonesNoZoneName = new List<SnapZone>();
		/// <summary>
		/// Zones with no category field at all; a set but blank field maps to "Undefined" and so
		/// does not land here.
		/// </summary>
		private List<SnapZone> gisZonesNoOilCat = new List<SnapZone>();
		/// <summary>
		/// Only this list feeds pass 1 and pass 2, and it also receives the parent-segment copies
		/// of child zones.
		/// </summary>
		private List<SnapZone> gisZonesOiled = new List<SnapZone>(); // zones in a known oiling category

		/// <summary>
		/// Filled during pass 2 with oiled zones whose SegNum names no segment; their attribute
		/// lengths are summed and logged in miles.
		/// </summary>
		private List<SnapZone> zonesWithoutSegments = new List<SnapZone>();

		/// <summary>
		/// Set by RunSingleSnapping before its first log line; AddOutputLine appends to these
		/// paths, so it has nowhere sensible to write before that.
		/// </summary>
		private string outputDirectory = "";
		private string outputLogPath = "";
		private string outputAPath = "";
		private string outputBPath = "";
		private string outputCPath = "";
		private string outputDPath = "";

		/// <summary>
		/// Each key is "segNum,subIndex,pointIndex", naming one piece between two consecutive split
		/// points of a segment; the four pots differ only in how NOO zones are handled and
		/// correspond to report files A to D.
		/// </summary>
		private Dictionary<string, MagicPotValue> magicPotA = new Dictionary<string, MagicPotValue>();
		private Dictionary<string, MagicPotValue> magicPotB = new Dictionary<string, MagicPotValue>();
		private Dictionary<string, MagicPotValue> magicPotC = new Dictionary<string, MagicPotValue>();
		private Dictionary<string, MagicPotValue> magicPotD = new Dictionary<string, MagicPotValue>();

		/// <summary>
		/// Parallel to the pots: one MagicPotSegment per key, appended when the key is first added,
		/// keeping insertion order and the piece's end points for the MIE and shapefile output.
		/// </summary>
		private List<MagicPotSegment> magicPotSegmentsA = new List<MagicPotSegment>();
		private List<MagicPotSegment> magicPotSegmentsB = new List<MagicPotSegment>();
		private List<MagicPotSegment> magicPotSegmentsC = new List<MagicPotSegment>();
		private List<MagicPotSegment> magicPotSegmentsD = new List<MagicPotSegment>();

		/// <summary>
		/// Replaced by RunSingleSnapping's argument; FindSegmentPointVeryCloseToZonePiecePoint
		/// reports no vertex when the nearest one is farther than this.
		/// </summary>
		private double maximumSnapDistanceMeters = 10;
		/// <summary>
		/// One timestamp taken when the instance is built and used in every output file name, so
		/// all files of a run share it.
		/// </summary>
		private string fileDateMarker = DateTime.Now.ToString( "yyyyMMddhhmmss" );

		//
		// SNAP PARAMETERS
		//

		string RESTRICT_TO_COUNTY = "";

		//
		// FOR CONUS
		//
		string[][] snapCounties = new string[][]
		{
			new string[] { "LAIB", "LACA", "LAJF", "LALF", "LAPL", "LASB", "LASM", "LATB", "LAVM", "LAOR", "LAST", "LASC", "LASJ", "LATA" },
			new string[] { "ALMO", "ALBA", "MSJK", "MSHA", "MSHR", "FLBA", "FLES", "FLGU", "FLOK", "FLWA", "FLFK", "FLWK", "FLJF", "FLTA" }
		};

		/// <summary>
		/// snapStates[i] lists the two-letter state prefixes that go with county set
		/// snapCounties[i]; SnappedZoneReport picks the index, the habitat tables loop over these
		/// states and the county tables over the matching counties.
		/// </summary>
		string[][] snapStates = new string[][]
		{
			new string[] { "LA" },
			new string[] { "AL", "MS", "FL" }
		};

		//
		// METHODS
		//

		private string MapCategorizationToCode( string categorization )
		{
			// The prefix tests ignore case and whitespace-only text also counts as blank, e.g.
			// "UNDETERMINED" and "   " both give "Undefined".
			if( categorization.ToLower().StartsWith( "undetermined" ) || categorization.ToLower().StartsWith( "undefined" ) || categorization.Trim() == "" )
			{
				return "Undefined";
			}
			else
			{
				// The remaining match is exact and case-sensitive; anything not listed comes back
				// unchanged, so "Heavy" stays "Heavy" while "heavy tb" passes through as is and
				// then fails the safe-category test in ReadGISZones.
				switch( categorization )
				{
					case "Very Light":
						return "Very_Light";
					case "Heavy TB":
					case "Heavy TB Oil":
					case "Heavy TB Oiling":
						return "Heavy_TB";
					// "Tar Balls" with no strength is counted as the moderate tar-ball code.
					case "Tar Balls":
					case "Moderate TB":
					case "Moderate TB Oil":
					case "Moderate TB Oiling":
						return "Mod_TB";
					case "Light TB":
					case "Light TB Oil":
					case "Light TB Oiling":
						return "Light_TB";
					case "Negligible TB Oiling":
						return "Neg_TB";
					default:
						return categorization;
				}
			}
		}

		/// <summary>
		/// Reads layer 0 of the segment file; SegNum, Length_m, Shoreline and PARENT_ID are copied,
		/// other fields are ignored, and geometry is read only for segments that are kept.
		/// </summary>
		private void ReadGISSegments( string filePath )
		{
			DataSource ds = Ogr.Open( filePath, 0 );

			Layer layer = ds.GetLayerByIndex( 0 );
			FeatureDefn defn = layer.GetLayerDefn();
			string layerName = defn.GetName();
			SpatialReference spatialRef = layer.GetSpatialRef();

			// GetFeatureCount(1) forces an exact count, and features are then fetched by id 0 to
			// count-1.
			int numFeatures = layer.GetFeatureCount( 1 );
			for( int i = 0; i < numFeatures; i++ )
			{
				Feature feature = layer.GetFeature( i );
				int fieldCount = feature.GetFieldCount();
				SnapSegment newSegment = new SnapSegment();
				for( int iField = 0; iField < fieldCount; iField++ )
				{
					FieldDefn fieldDefn = defn.GetFieldDefn( iField );
					// Unset fields leave the SnapSegment defaults in place ("" for strings, 0.0
					// for LengthFromAttribute).
					if( feature.IsFieldSet( iField ) )
					{
						if( fieldDefn.GetFieldType() == FieldType.OFTStringList )
						{
							// list fields are not read
						}
						else if( fieldDefn.GetFieldType() == FieldType.OFTIntegerList || fieldDefn.GetFieldType() == FieldType.OFTRealList )
						{
							// list fields are not read
						}
						else
						{
							string asStr = feature.GetFieldAsString( iField );
							switch( fieldDefn.GetNameRef() )
							{
								case "SegNum":
									newSegment.SegNum = asStr;
									break;
								case "Length_m":
									// Double.Parse throws FormatException on non-numeric text,
									// which ends the whole read.
									newSegment.LengthFromAttribute = Double.Parse( asStr );
									break;
								case "Shoreline":
									newSegment.ESIType = asStr;
									break;
								case "PARENT_ID":
									newSegment.ParentSegmentId = asStr;
									break;
								default:
									// intentionally do nothing
									break;
							}
						}
					}
				}
				// optionally restrict to one county for quick checking
				if( RESTRICT_TO_COUNTY != "" && !newSegment.SegNum.StartsWith( RESTRICT_TO_COUNTY ) )
				{
					// skip adding the segment
				}
				else if( newSegment.SegNum == "" )
				{
					// Segments without a name are dropped because SegNum is the dictionary key and
					// the prefix that zones and reports match on.
					AddOutputLine( true, false, false, "skipping segment with no name" );
				}
				else if( gisSegmentsByName.ContainsKey( newSegment.SegNum ) )
				{
					// The duplicate is dropped before its geometry is read, so it adds nothing to
					// gisSegments.
					AddOutputLine( true, false, false, "skipping segment with duplicate name: " + newSegment.SegNum );
				}
				else
				{
					if( newSegment.SegNum.StartsWith( "LALP" ) )
					{
						// Replace changes every occurrence of the text in the name, not only the
						// prefix.
						newSegment.SegNum = newSegment.SegNum.Replace( "LALP", "LAPL" );
						AddOutputLine( true, false, false, "renamed LALP segment to LAPL: " + newSegment.SegNum );
					}
					// The same object goes into the map and the list, so geometry and oiled totals
					// set later are seen through both.
					gisSegmentsByName[newSegment.SegNum] = newSegment;

					// Points, FullBounds and SubBounds are filled in place; MyLength is the sum of
					// the piece lengths in meters as computed by MyDistBetweenPointsInMeters.
					newSegment.MyLength = ReadGISGeometry( feature, newSegment.Points, newSegment.FullBounds, newSegment.SubBounds );

					gisSegments.Add( newSegment );

					// The zero-length test uses the attribute length, not the computed MyLength.
					if( newSegment.LengthFromAttribute == 0.0 )
					{
						gisSegmentsZeroLength.Add( newSegment );
					}
				}
				// Each feature is disposed once its data are copied into plain objects, and the
				// data source is closed after the loop; the parsed segments remain.
				feature.Dispose();
			}
			ds.Dispose();
		}

		/// <summary>
		/// Reads layer 0 of the zone file into SnapZone objects, normalises the oiling category,
		/// renames LALP ids, reads geometry, and sorts each zone into the diagnostic lists and, if
		/// its category is in the safe list, into gisZonesOiled.
		/// </summary>
		private void ReadGISZones( string filePath )
		{
			DataSource ds = Ogr.Open( filePath, 0 );

			Layer layer = ds.GetLayerByIndex( 0 );
			FeatureDefn defn = layer.GetLayerDefn();
			string layerName = defn.GetName();
			SpatialReference spatialRef = layer.GetSpatialRef();

			// Only these codes, compared lower-case, count as oiled; the same list is repeated in
			// DuplicateChildZonesToParents and, in ranking order, in GetOilingValue.
			string[] safeOilCats = new string[] { "Heavy", "Moderate", "Light", "Very_Light", "Heavy_TB", "Mod_TB", "Light_TB", "Neg_TB", "NOO" };
			Dictionary<string, object> safeOilCatsDict = new Dictionary<string, object>();
			foreach( string kw in safeOilCats )
			{
				safeOilCatsDict[kw.ToLower()] = null;
			}
			// Used as a set of the distinct excluded category codes, only for the log; the stored
			// values are never read.
			Dictionary<string, object> nonSafeOilCatsDict = new Dictionary<string, object>();

			int numFeatures = layer.GetFeatureCount( 1 );
			for( int i = 0; i < numFeatures; i++ )
			{
				Feature feature = layer.GetFeature( i );
				int fieldCount = feature.GetFieldCount();
				SnapZone newZone = new SnapZone();
				for( int iField = 0; iField < fieldCount; iField++ )
				{
					FieldDefn fieldDefn = defn.GetFieldDefn( iField );
					if( feature.IsFieldSet( iField ) )
					{
						if( fieldDefn.GetFieldType() == FieldType.OFTStringList )
						{
							// list fields are not read
						}
						else if( fieldDefn.GetFieldType() == FieldType.OFTIntegerList || fieldDefn.GetFieldType() == FieldType.OFTRealList )
						{
							// list fields are not read
						}
						else
						{
							string asStr = feature.GetFieldAsString( iField );

							// Extract the zone fields we're interested in
							switch( fieldDefn.GetNameRef() )
							{
								case "ZoneSurvID":
									newZone.ZoneId = asStr;
									break;
								case "SurvDate":
									newZone.Date = asStr;
									break;
								case "SegNum":
									newZone.SegNum = asStr;
									break;
								case "Zone":
									newZone.ZoneName = asStr;
									break;
								case "ZoneLen":
									// Double.Parse throws on non-numeric text, which ends the
									// read.
									newZone.Length = Double.Parse( asStr );
									break;
								case "SCAT_Oilin":
								case "OilCatCode":
									// Both field names feed the same code; if a feature has both
									// set, the one later in field order wins.
									newZone.OilCatCode = MapCategorizationToCode( asStr );
									break;
								case "ESIType":
									// NOTE: the ESI type is put on the zone, so that ESIs certainly are on zones.
									newZone.ESIType = asStr;
									break;
								default:
									// intentionally do nothing
									break;
							}
						}
					}
				}

				// optionally restrict to one county for quick checking
				if( RESTRICT_TO_COUNTY != "" && !newZone.ZoneId.StartsWith( RESTRICT_TO_COUNTY ) )
				{
					// skip adding this zone
				}
				else
				{
					// rename LALP zones
					if( newZone.ZoneId.StartsWith( "LALP" ) )
					{
						// The renamed id is also used for the zone's segment key below.
						newZone.ZoneId = newZone.ZoneId.Replace( "LALP", "LAPL" );
						// SegNum is rebuilt from the first 13 characters of the renamed id,
						// overriding the SegNum field; an id shorter than 13 characters makes
						// Substring throw.
						newZone.SegNum = newZone.ZoneId.Substring( 0, 13 );
						AddOutputLine( true, false, false, "renamed LALP zone to LAPL: " + newZone.ZoneId );
					}

					// The computed geometry length is discarded; the zone's Length stays the
					// ZoneLen attribute, which is what zonesWithoutSegments sums.
					ReadGISGeometry( feature, newZone.Points, newZone.FullBounds, newZone.SubBounds );

					// Every kept zone goes into gisZones whatever its category; only the safe ones
					// below reach gisZonesOiled.
					gisZones.Add( newZone );

					if( newZone.Length == 0.0 )
					{
						gisZonesZeroLength.Add( newZone );
					}
					if( newZone.ZoneName == "" )
					{
						gisZonesNoZoneName.Add( newZone );
					}
					// MapCategorizationToCode never returns "", so this only catches zones where
					// no category field was set.
					if( newZone.OilCatCode == "" )
					{
						gisZonesNoOilCat.Add( newZone );
					}
				
					// The test is case-insensitive, while GetOilingValue matches case-sensitively,
					// so a code such as "heavy" counts as oiled here but ranks 0 later.
					if( safeOilCatsDict.ContainsKey( newZone.OilCatCode.ToLower() ) )
					{
						gisZonesOiled.Add( newZone );
					}
					else
					{
						nonSafeOilCatsDict[newZone.OilCatCode] = null;
					}
				}
				feature.Dispose();
			}
			ds.Dispose();

			AddOutputLine( true, false, false, "-------------" );
			// The count includes zones whose category was excluded.
			AddOutputLine( true, false, false, String.Format( "{0} zones were read", gisZones.Count ) );
			AddOutputLine( true, false, false, "-------------" );

			// Log (but do not report or count as loaded) the zones excluded because they were not in a safe category
			if( nonSafeOilCatsDict.Count > 0 )
			{
				AddOutputLine( true, false, false, "------------------------------" );
				AddOutputLine( true, false, false, "Oiling categories of zones that were EXCLUDED: " );
				foreach( string kw in nonSafeOilCatsDict.Keys )
				{
					AddOutputLine( true, false, false, "    " + kw );
				}
				AddOutputLine( true, false, false, "Zones remaining after category exclusion: " + gisZonesOiled.Count );
				AddOutputLine( true, false, false, "------------------------------" );
			}
		}

		// read the geometry of a feature, fill in its bounds, and return the length of the geometry
		private double ReadGISGeometry( Feature feature, List<List<Point>> points, Rect fullBounds, List<Rect> subBounds )
		{
			// The geometry belongs to the feature, so it is read here before the caller disposes
			// the feature.
			Geometry geometry = feature.GetGeometryRef();
			double length = ReadGISGeometry( geometry, points, 0 );
			// Bounds start inverted (Max at MinValue, Min at MaxValue) so the first point sets
			// both corners; a geometry with no points leaves them inverted and PointInBoundingBox
			// never matches them.
			fullBounds.Max = new Point( Double.MinValue, Double.MinValue );
			fullBounds.Min = new Point( Double.MaxValue, Double.MaxValue );
			// One sub-rectangle per sub-line, index-aligned with Points, and so also with
			// SplitPoints, which SplitPointsForSegment builds one list per Points list.
			for( int i = 0; i < points.Count; i++ )
			{
				Rect rTemp = new Rect();
				rTemp.Max = new Point( Double.MinValue, Double.MinValue );
				rTemp.Min = new Point( Double.MaxValue, Double.MaxValue );
				for( int j = 0; j < points[i].Count; j++ )
				{
					rTemp.Min.X = Math.Min( rTemp.Min.X, points[i][j].X );
					rTemp.Max.X = Math.Max( rTemp.Max.X, points[i][j].X );
					rTemp.Min.Y = Math.Min( rTemp.Min.Y, points[i][j].Y );
					rTemp.Max.Y = Math.Max( rTemp.Max.Y, points[i][j].Y );

					fullBounds.Min.X = Math.Min( fullBounds.Min.X, points[i][j].X );
					fullBounds.Max.X = Math.Max( fullBounds.Max.X, points[i][j].X );
					fullBounds.Min.Y = Math.Min( fullBounds.Min.Y, points[i][j].Y );
					fullBounds.Max.Y = Math.Max( fullBounds.Max.Y, points[i][j].Y );
				}
				subBounds.Add( rTemp );
			}
			return length;
		}

		// recursively read the geometry (it's easier this way to handle multilinestring, etc.)
		// read all geoms as points, and put them in the point list
		private double ReadGISGeometry( Geometry geometry, List<List<Point>> points, int depth )
		{
			double length = 0.0;

			if( geometry == null )
			{
				return length;
			}

			// Depth 0 is the feature's own geometry and depth 1 the parts of a multi-line;
			// anything deeper is still read but logged.
			if( depth > 1 )
			{
				AddOutputLine( true, false, false, "geometry deeper than 1" );
			}

			switch( geometry.GetGeometryType() )
			{
				case wkbGeometryType.wkbLineString:
					List<Point> pointList = new List<Point>();
					// Each vertex after the first adds the distance from its predecessor, e.g.
					// three vertices 0.001° of latitude apart give 2 × 111.12 ≈ 222.24 m.
					for( int i = 0; i < geometry.GetPointCount(); i++ )
					{
						Point p1 = new Point( geometry.GetX( i ), geometry.GetY( i ) );
						pointList.Add( p1 );
						if( i > 0 )
						{
							Point p2 = new Point( geometry.GetX( i - 1 ), geometry.GetY( i - 1 ) );
							length += MyDistBetweenPointsInMeters( p2, p1 );
						}
					}
					// An empty line string still adds an empty list so sub-list indices stay
					// aligned with the parts.
					points.Add( pointList );

					break;

				case wkbGeometryType.wkbMultiLineString:
					for( int i = 0; i < geometry.GetGeometryCount(); i++ )
					{
						// Parts are appended in order, each becoming its own sub-list index, and
						// their lengths add up.
						length += ReadGISGeometry( geometry.GetGeometryRef( i ), points, depth + 1 );
					}
					break;
			}

			return length;
		}

		private int GetNumPointsInBigList( List<List<Point>> points )
		{
			// Total vertex count over all sub-lists, used only in the pass 1 progress line.
			int n = 0;
			foreach( List<Point> list in points )
			{
				n += list.Count;
			}
			return n;
		}

		// It's a lot easier to handle the coordinate calcuations for child zones if they are also zones of their parent segment.
		// This routine does that for all zones.
		private int DuplicateChildZonesToParents()
		{
			string[] safeOilCats = new string[] { "Heavy", "Moderate", "Light", "Very_Light", "Heavy_TB", "Mod_TB", "Light_TB", "Neg_TB", "NOO" };
			Dictionary<string, object> safeOilCatsDict = new Dictionary<string, object>();
			foreach( string kw in safeOilCats )
			{
				safeOilCatsDict[kw.ToLower()] = null;
			}

			// for each zone, if the zone's segment has a parent, duplicate
			// the zone in the zones list with the segment id changed to the parent id
			List<SnapZone> extraZonesFromChildSegments = new List<SnapZone>();
			// The count is taken first and the copies are kept in a separate list, so the loop
			// sees only zones read from the file and parents are looked up one level up only.
			int numZones = gisZones.Count;
			for( int iZone = 0; iZone < numZones; iZone++ )
			{
				SnapZone zone = gisZones[iZone];
				SnapSegment parentSegment = GetParentSegment( zone.SegNum );

				if( parentSegment == null )
				{
					// skip zones whose segments have no parent
					continue;
				}

				// A deep copy, so the copy's points and bounds are separate objects from the
				// original's; only SegNum differs.
				SnapZone extraZone = zone.Clone();
				extraZone.SegNum = parentSegment.SegNum;

				extraZonesFromChildSegments.Add( extraZone );
			}

			// Copies go through the same classification as in ReadGISZones, but a copy with an
			// excluded category is not logged again.
			foreach( SnapZone zone in extraZonesFromChildSegments )
			{
				gisZones.Add( zone );
				if( zone.Length == 0.0 )
				{
					gisZonesZeroLength.Add( zone );
				}
				if( zone.ZoneName == "" )
				{
					gisZonesNoZoneName.Add( zone );
				}
				if( zone.OilCatCode == "" )
				{
					gisZonesNoOilCat.Add( zone );
				}

				if( safeOilCatsDict.ContainsKey( zone.OilCatCode.ToLower() ) )
				{
					gisZonesOiled.Add( zone );
				}
			}

			return extraZonesFromChildSegments.Count;
		}

		// get a parent segment, if one exists, for a segment -- returns null if no parent exists
		private SnapSegment GetParentSegment( string childSegmentId )
		{
			// Zones whose own segment was not read land here, so each such zone logs a warning.
			SnapSegment cSeg = GetSegmentById( childSegmentId );
			if( cSeg == null )
			{
				AddOutputLine( true, false, false, "WARNING: GetParentSegment() could not find segment with id = " + childSegmentId );
				return null;
			}
			else if( cSeg.ParentSegmentId == "" )
			{
				// An empty PARENT_ID means the segment is top-level and its zones are not copied.
				return null;
			}
			else
			{
				SnapSegment pSeg = GetSegmentById( cSeg.ParentSegmentId );
				if( pSeg == null )
				{
					AddOutputLine( true, false, false, "WARNING: GetParentSegment() could not find parent segment with id = " + cSeg.ParentSegmentId );
					return null;
				}
				else
				{
					return pSeg;
				}
			}
		}

		/// <summary>
		/// A linear scan returning the first match; gisSegmentsByName holds the same segments keyed
		/// the same way.
		/// </summary>
		private SnapSegment GetSegmentById( string id )
		{
			foreach( SnapSegment seg in gisSegments )
			{
				if( seg.SegNum == id )
				{
					return seg;
				}
			}
			return null;
		}

		// returns alpha, the position of the projection of p onto the line through (w1,w2);
		// 0.0 is w1 and 1.0 is w2 (1.0 is returned when w1 and w2 coincide)
		// alpha = [(delta-lon of p-to-w1) times (delta-lon of w2-to-w1)] + [(delta-lat of p-to-w1) times (delta-lat of w2-to-w1)]
		//         -----------------------------------------------------------------------------------------------------------------
		//         [(delta-lon of w2-to-w1)^2] + [(delta-lat of w2-to-w1)^2]
		private double FindAlphaNoCorrection( Point p, Point w1, Point w2 )
		{
			// Worked example: w1=(0,0), w2=(2,0), p=(1,1) gives a5=2, a6=4, alpha 0.5 (foot of the
			// perpendicular halfway); p=(3,0) gives 1.5, beyond w2.
			double a1 = p.X - w1.X; // delta-lon of p-to-w1
			double a2 = p.Y - w1.Y; // delta-lat of p-to-w1
			double a3 = w2.X - w1.X; // delta-lon of w2-to-w1
			double a4 = w2.Y - w1.Y; // delta-lat of w2-to-w1
			double a5 = a1 * a3 + a2 * a4; // [(delta-lon of p-to-w1) times (delta-lon of w2-to-w1)] + [(delta-lat of p-to-w1) times (delta-lat of w2-to-w1)]
			double a6 = a3 * a3 + a4 * a4; // [(delta-lon of w2-to-w1)^2] + [(delta-lat of w2-to-w1)^2]
			// With coincident ends alpha is 1, so FindClosestPointOnSegment returns w2 and
			// InsertSnapPointAtNearestPoint's 0 < alpha < 1 test fails, so nothing is inserted on
			// a zero-length pair.
			if( a6 == 0 )
				return 1;
			return a5 / a6;
		}

		// Longitudes are scaled by the cosine of the average latitude;
		// it's OK to scale on the x value only (at least for small distances).
		private double FindAlpha( Point p, Point w1, Point w2 )
		{
			// Degrees to radians; at latitude 60 the factor is 0.5, so one degree of longitude is
			// treated like half a degree of latitude.
			double avgLat = (w1.Y + w2.Y) / 2 * 0.017453292519943295;
			double gx = Math.Cos( avgLat );
			return FindAlphaNoCorrection( new Point( p.X * gx, p.Y ), new Point( w1.X * gx, w1.Y ), new Point( w2.X * gx, w2.Y ) );
		}

		private Point FindClosestPointOnSegment( Point p, Point w1, Point w2 )
		{
			// Out-of-range alpha is clamped to the nearer end; the interpolation below uses
			// unscaled coordinates, which gives the same point because the scaling is linear in X.
			double alpha = FindAlpha( p, w1, w2 );

			if( alpha > 1.0 )
			{
				return w2;
			}
			else if( alpha < 0.0 )
			{
				return w1;
			}
			else
			{
				// the nearest point lies between w1 and w2
				return new Point( ( 1.0 - alpha ) * w1.X + alpha * w2.X, ( 1.0 - alpha ) * w1.Y + alpha * w2.Y );
			}
		}

		private Point FindClosestPointOnSegmentStrict( Point p, Point w1, Point w2 )
		{
			// Rejects a pair when p lies outside the pair's box widened by 0.001° on each side,
			// e.g. p.X=10.000 with w1.X=10.002 and w2.X=10.005 returns null because 10.001 is
			// below both.
			double toleranceInDegrees = 0.001;
			if( p.X + toleranceInDegrees < w1.X && p.X + toleranceInDegrees < w2.X )
			{
				return null;
			}
			else if( p.X - toleranceInDegrees > w1.X && p.X - toleranceInDegrees > w2.X )
			{
				return null;
			}
			else if( p.Y + toleranceInDegrees < w1.Y && p.Y + toleranceInDegrees < w2.Y )
			{
				return null;
			}
			else if( p.Y - toleranceInDegrees > w1.Y && p.Y - toleranceInDegrees > w2.Y )
			{
				return null;
			}

			return FindClosestPointOnSegment( p, w1, w2 );
		}

		private bool PointInBoundingBox( Point p, Rect r )
		{
			double toleranceInDegrees = 0.001;
			// The same 0.001° margin as in FindClosestPointOnSegmentStrict, applied to a whole
			// sub-line's bounds so whole sub-lines can be skipped cheaply.
			return p.X + toleranceInDegrees > r.Min.X && p.X - toleranceInDegrees < r.Max.X && p.Y + toleranceInDegrees > r.Min.Y && p.Y - toleranceInDegrees < r.Max.Y;
		}

		private double MyDistBetweenPointsInMeters( Point p1, Point p2 )
		{
			// find degreesLon - two lon values at the same lat obviously don't represent the same distance as they do at the equator,
			// so this is the difference in degrees longitude represented by actual horizontal (xy) distance
			//    XY=COS(((A1+B1)/2)*(PI()/180))*ABS(A1-B1)
			double avgLat = (p1.Y + p2.Y) / 2 * 0.017453292519943295;
			// Longitude difference scaled to latitude degrees, e.g. 1° of longitude at latitude 60
			// becomes 0.5°.
			double xy = (p1.X - p2.X) * Math.Cos( avgLat );

			// find the distance in latlon degrees, then convert it to meters
			double degreesLen = Math.Sqrt( Math.Pow( xy, 2 ) + Math.Pow( p1.Y - p2.Y, 2 ) );
			// E.g. points 1° of latitude apart give 111118.75 m; 1° of longitude at latitude 60
			// gives about 55559 m.
			return degreesLen * METERSPERDEGREELAT;
		}

		// NOTE that this method can add up to maxNumSplits split points per pair of ORIGINAL segment linestring points
		//      (not in total, just per original pair).
		private void SplitPointsForSegment( SnapSegment segment, double splitDistanceInMeters, int maxNumSplits )
		{
			// Zero or negative split distance leaves SplitPoints empty, and then pass 1 and pass 2
			// find nothing on this segment.
			if( splitDistanceInMeters <= 0 )
			{
				return;
			}

			for( int i = 0; i < segment.Points.Count; i++ )
			{
				// Each call appends new lists to SplitPoints, one per sub-line of Points.
				List<Point> lp = new List<Point>();
				for( int j = 0; j < segment.Points[i].Count; j++ )
				{
					Point point1 = segment.Points[i][j]; // current point
					lp.Add( point1 );
					if( j < segment.Points[i].Count - 1 )
					{
						// add a number of intermediate points
						Point point2 = segment.Points[i][j + 1]; // next point
						double distInMeters = MyDistBetweenPointsInMeters( point1, point2 );
						// E.g. a 12000 m pair with 5000 m splitting gives int(2.4)=2 new points at
						// alpha 1/3 and 2/3, i.e. three 4000 m pieces; maxNumSplits caps the count
						// per pair.
						if( distInMeters > splitDistanceInMeters )
						{
							int numIntermediatePoints = (int)( distInMeters / splitDistanceInMeters );
							numIntermediatePoints = Math.Min( numIntermediatePoints, maxNumSplits );
							for( int t = 0; t < numIntermediatePoints; t++ )
							{
								// The +1.0 forces floating-point division, so points are spread
								// evenly strictly between the two ends.
								double alpha = ( t + 1 ) / ( numIntermediatePoints + 1.0 );
								Point pIntermediate = new Point( alpha * point2.X + ( 1.0 - alpha ) * point1.X,
																																alpha * point2.Y + ( 1.0 - alpha ) * point1.Y );
								lp.Add( pIntermediate );
							}
						}
					}
				}
				// The last original vertex is added too, since the j loop also visits it; the list
				// index matches Points and SubBounds.
				segment.SplitPoints.Add( lp );
			}
		}

		private void InsertSnapPointsForZoneEndpointsIntoSegments()
		{
			// Pass 1 covers gisZonesOiled, including the parent copies, so parent segments also
			// get snap points for their child zones.
			int numZonesOiled = gisZonesOiled.Count;
			for( int iZone = 0; iZone < numZonesOiled; iZone++ )
			{
				SnapZone zone = gisZonesOiled[iZone];
				// Zones skipped here are picked up in pass 2 as zonesWithoutSegments.
				if( !gisSegmentsByName.ContainsKey( zone.SegNum ) )
				{
					// skip zones without segments
					// This can happen when the zone is on shoreline where there is no segment in the SNAP database.
					continue;
				}
				SnapSegment segment = gisSegmentsByName[zone.SegNum];

				int segmentNumPoints = GetNumPointsInBigList( segment.SplitPoints );
				int zoneNumPoints = GetNumPointsInBigList( zone.Points );
				AddOutputLine( true, false, false, string.Format( "pass 1 (insert snap points) {0} of {1} ({2} segment points, {3} zone points)", iZone, numZonesOiled, segmentNumPoints, zoneNumPoints ) );

				foreach( List<Point> pointList in zone.Points )
				{
					// Each pair of consecutive zone vertices is handled; an inner vertex is thus
					// inserted twice (as point2, then as the next point1), but the second try
					// lands on the vertex already inserted and is refused by the near-zero check.
					int l = pointList.Count - 1;
					for( int i = 0; i < l; i++ )
					{
						Point point1 = pointList[i]; // current point
						Point point2 = pointList[i + 1]; // next point

						//
						// Insert point1 into segment if it is not already there
						//

						// search the segment for the point1 and insert the point if it's not there, on the closest line segment
						int whichSubListIndex = InsertSnapPointAtNearestPoint( point1, segment, -1 );
						// point2 is only looked for on the same sub-line as point1
						InsertSnapPointAtNearestPoint( point2, segment, whichSubListIndex );
					}
				}
			}
		}

		// inserts the point nearest to p into the segment's split points, and returns the index of the sub-list used (or -1)
		private int InsertSnapPointAtNearestPoint( Point p, SnapSegment segment, int onlySubListIndexToConsider )
		{
			// Find the line piece that p is closest to
			int whichSubListIndex = -1, whichPointIndex = -1; double smallestDist = Double.MaxValue;
			// Scans each allowed sub-line whose bounds hold p, projects p onto each consecutive
			// pair with the strict test, and keeps the nearest; on equal distances the first pair
			// found wins.
			int whichSubsublist = 0;
			while( whichSubsublist < segment.SplitPoints.Count )
			{
				if( onlySubListIndexToConsider != -1 && whichSubsublist != onlySubListIndexToConsider )
				{
					whichSubsublist++; continue;
				}
				// SubBounds[i] are the bounds of the original sub-line i, which also hold its
				// split and inserted points because those lie on the same straight pieces.
				if( !PointInBoundingBox( p, segment.SubBounds[whichSubsublist] ) )
				{
					whichSubsublist++; continue;
				}
				List<Point> subsublist = segment.SplitPoints[whichSubsublist];
				int j = subsublist.Count - 1; // limit of j
				for( int i = 0; i < j; i++ )
				{
					Point point1 = subsublist[i];
					Point point2 = subsublist[i + 1];
					Point probep = FindClosestPointOnSegmentStrict( p, point1, point2 );
					if( probep == null )
					{
						continue;
					}
					double dist = MyDistBetweenPointsInMeters( probep, p );
					if( dist < smallestDist )
					{
						whichSubListIndex = whichSubsublist;
						whichPointIndex = i;
						smallestDist = dist;
					}
				}
				whichSubsublist++;
			}
			// No pair passed the tolerance box, so nothing is inserted and the caller gets -1.
			if( whichSubListIndex == -1 )
			{
				return -1;
			}

			// Insert the point
			List<Point> insertionList = segment.SplitPoints[whichSubListIndex];
			Point insertionPoint1 = insertionList[whichPointIndex];
			Point insertionPoint2 = insertionList[whichPointIndex + 1];
			// Alpha on the chosen pair decides whether the nearest point is inside the pair or
			// clamped to an end.
			double pAlpha = FindAlpha( p, insertionPoint1, insertionPoint2 );
			Point pClosestPoint = FindClosestPointOnSegment( p, insertionPoint1, insertionPoint2 );
			if( 0.0 < pAlpha && pAlpha < 1.0 )
			{
				// 0.00001 m; inserting a point this close to an existing vertex would create a
				// near-zero piece and two vertices at one spot for pass 2 to choose between.
				double shouldNotBeZeroLength = 0.00001;
				// assert the distance is not super close to zero (i.e. because the point 
				// we're using to insert was found to be insertionPoint1 or insertionPoint2)
				if( MyDistBetweenPointsInMeters( pClosestPoint, insertionPoint1 ) > shouldNotBeZeroLength
					&&
					MyDistBetweenPointsInMeters( pClosestPoint, insertionPoint2 ) > shouldNotBeZeroLength )
				{
					// The new vertex goes between the pair's ends; the asserts, checked only in
					// debug builds, confirm the neighbours kept their places.
					insertionList.Insert( whichPointIndex + 1, pClosestPoint );
					System.Diagnostics.Debug.Assert( insertionList[whichPointIndex] == insertionPoint1 );
					System.Diagnostics.Debug.Assert( insertionList[whichPointIndex + 2] == insertionPoint2 );
				}
				else
				{
					// don't insert - the nearest point is as close to an actual segment point as it can realistically be 
					// and so it will mess up SNAP if we insert it as though it's a new, distinct point
				}
			}
			else
			{
				// The nearest point is an endpoint of the line piece.
				// Nothing to do
			}

			// Returned even when nothing was inserted, so the caller's point2 stays on the
			// sub-line where point1 was found.
			return whichSubListIndex;
		}

		/// <summary>
		/// Finds the split vertex nearest to p, searching every sub-line or only the given one, and
		/// returns its sub-line and point index; both stay -1 when no vertex is within
		/// maximumSnapDistanceMeters or there are no vertices.
		/// </summary>
		private void FindSegmentPointVeryCloseToZonePiecePoint( Point p, SnapSegment segment, int onlySubListIndexToConsider, out int subGeometryIndex, out int pointIndex )
		{
			subGeometryIndex = -1;
			pointIndex = -1;

			// Get the closest vertex
			int indexOfFoundSegmentPointSubGeometry = -1, indexOfFoundSegmentPointIndex = -1; double smallestDist = 0.0;
			int whichSubsublist = 0;
			while( whichSubsublist < segment.SplitPoints.Count )
			{
				if( onlySubListIndexToConsider != -1 && whichSubsublist != onlySubListIndexToConsider )
				{
					whichSubsublist++; continue;
				}
				List<Point> subsublist = segment.SplitPoints[whichSubsublist];
				for( int i = 0; i < subsublist.Count; i++ )
				{
					Point candidatePoint = subsublist[i];
					double dist = MyDistBetweenPointsInMeters( candidatePoint, p );
					// The first candidate is always taken; later ones replace it only when
					// strictly closer, so ties keep the earlier vertex.
					if( indexOfFoundSegmentPointSubGeometry == -1 || dist < smallestDist )
					{
						indexOfFoundSegmentPointSubGeometry = whichSubsublist;
						indexOfFoundSegmentPointIndex = i;
						smallestDist = dist;
					}
				}
				whichSubsublist++;
			}
			// With no candidates smallestDist stays 0 but the found indices are still -1, so the
			// outputs stay -1 either way.
			if( smallestDist > maximumSnapDistanceMeters )
			{
				// the closest segment point is too far away
				return;
			}

			subGeometryIndex = indexOfFoundSegmentPointSubGeometry;
			pointIndex = indexOfFoundSegmentPointIndex;
		}


		/// <summary>
		/// Entry point: sets up output paths, checks for the zones_current and segments_current
		/// sub-folders, then runs read, duplicate, split, pass 1 and the report in that order,
		/// stopping with a log line on the first missing input.
		/// </summary>
		public void RunSingleSnapping( string directory, double maxSnapDistanceMeters, bool procNOOZones, bool nooZonesAddLength )
		{
			if( String.IsNullOrEmpty( directory ) )
			{
				// An empty or null directory means the current working directory, for both input
				// folders and output files.
				directory = Environment.CurrentDirectory;
			}
			outputDirectory = directory;

			maximumSnapDistanceMeters = maxSnapDistanceMeters;

			outputLogPath = Path.Combine( outputDirectory, "snapping_report_" + fileDateMarker + "_log.txt" );
			outputAPath = Path.Combine( outputDirectory, "snapping_report_" + fileDateMarker + "_A.txt" );
			outputBPath = Path.Combine( outputDirectory, "snapping_report_" + fileDateMarker + "_B.txt" );
			outputCPath = Path.Combine( outputDirectory, "snapping_report_" + fileDateMarker + "_C.txt" );
			outputDPath = Path.Combine( outputDirectory, "snapping_report_" + fileDateMarker + "_D.txt" );
			// Creates or overwrites the four report files with a header naming their flag pair;
			// AddOutputLine routes report lines to them by the same two flags.
			File.WriteAllText( outputAPath, "This file has the results when 'Process NOO zones' = false and 'NOO zones count toward length totals' = false\n\n" );
			File.WriteAllText( outputBPath, "This file has the results when 'Process NOO zones' = true and 'NOO zones count toward length totals' = false\n\n" );
			File.WriteAllText( outputCPath, "This file has the results when 'Process NOO zones' = false and 'NOO zones count toward length totals' = true\n\n" );
			File.WriteAllText( outputDPath, "This file has the results when 'Process NOO zones' = true and 'NOO zones count toward length totals' = true\n\n" );

			AddOutputLine( true, false, false, "Snapping Current Zones (Single Version)" );
			AddOutputLine( true, false, false, "Run started at " + DateTime.Now.ToString() );
			AddOutputLine( true, false, false, "" );
			AddOutputLine( true, false, false, "    maxSnapDistanceMeters = " + maxSnapDistanceMeters.ToString() );
			AddOutputLine( true, false, false, "" );

			// you must register the format plugins when doing OGR development
			Ogr.RegisterAll();

			//
			// "Current" means that the SEARCH (candidate) zones and segments are the CURRENT versions (calculated and output)
			//

			if( !Directory.Exists( Path.Combine( directory, "zones_current" ) ) )
			{
				AddOutputLine( true, false, false, "'zones_current' was not found as a sub-directory of directory " + directory );
			}
			else if( !Directory.Exists( Path.Combine( directory, "segments_current") ) )
			{
				AddOutputLine( true, false, false, "'segments_current' was not found as a sub-directory of directory " + directory );
			}
			else
			{
				AddOutputLine( true, false, false, "reading current zones" );
				// Only the top level is searched; zero or several .shp files stop the run with a
				// log line.
				string[] zoneshps = Directory.GetFiles( Path.Combine( directory, "zones_current" ), "*.shp", System.IO.SearchOption.TopDirectoryOnly );
				if( zoneshps.Length != 1 )
				{
					AddOutputLine( true, false, false, "Did not find exactly one *.shp file in the zones_current directory." );
				}
				else
				{
					// Zones are read before segments; their classification needs no segments, but
					// the duplication step below needs both.
					ReadGISZones( zoneshps[0] );

					AddOutputLine( true, false, false, "" );
					AddOutputLine( true, false, false, "reading current segments" );
					string[] segmentshps = Directory.GetFiles( Path.Combine( directory, "segments_current" ), "*.shp", System.IO.SearchOption.TopDirectoryOnly );
					if( segmentshps.Length != 1 )
					{
						AddOutputLine( true, false, false, "Did not find exactly one *.shp file in the segments_current directory." );
					}
					else
					{
						ReadGISSegments( segmentshps[0] );

						AddOutputLine( true, false, false, "-------------" );
						AddOutputLine( true, false, false, String.Format( "{0} segments were read", gisSegments.Count ) );
						AddOutputLine( true, false, false, "-------------" );

						AddOutputLine( true, false, false, "some sample zones:" );
						// Logs up to five oiled zones as a sample.
						for( int i = 0; i < 5 && i < gisZonesOiled.Count; i++ )
						{
							AddOutputLine( true, false, false, "    " + gisZonesOiled[i].GetDiagnosticDescription() );
						}
						AddOutputLine( true, false, false, "------------------------------------------------------" );
						AddOutputLine( true, false, false, "Duplicating child zones to parents" );
						// Runs before splitting and pass 1 so the copies get snap points inserted
						// into their parent segments.
						int extraZonesFromChildSegments = DuplicateChildZonesToParents();
						AddOutputLine( true, false, false, "Duplicated " + extraZonesFromChildSegments + " child zones to parents" );
						AddOutputLine( true, false, false, "------------------------------------------------------" );
						AddOutputLine( true, false, false, "Splitting segments" );
						// 5000 m between split points, with at most 10000 extra points per
						// original pair.
						int splitDistance = 5000;
						foreach( SnapSegment segment in gisSegments )
						{
							//
							// Cut the segment into smaller pieces so we have more points to work with
							//
							SplitPointsForSegment( segment, splitDistance, 10000 );
						}
						AddOutputLine( true, false, false, "splitDistance in Meters: " + splitDistance.ToString() );
						AddOutputLine( true, false, false, "------------------------------------------------------" );
						AddOutputLine( true, false, false, "Inserting Snap Points for Zone Start and End Points" );
						// Insert snap points into the segments in the places where the oiled zones start and stop;
						// this has to be done before the oiled lengths are added up
						InsertSnapPointsForZoneEndpointsIntoSegments();

						AddOutputLine( true, false, false, "------------------------------------------------------" );
						AddOutputLine( true, false, false, "Generating Snapping Report..." );
						// Pass 2 and all report output happen inside this call.
						SnappedZoneReport();

						AddOutputLine( true, false, false, "" );
						AddOutputLine( true, false, false, "Run finished at " + DateTime.Now.ToString() );
					}
				}
			}
		}





		/// <summary>
		/// Picks which county and state set the reports list, then runs pass 2 and the outputs.
		/// </summary>
		private void SnappedZoneReport()
		{
			int countySetIndex = 0;
			// if no segments are in the first set of counties but some are in the second, report on the second set
			int numLACountySegments = 0;
			foreach( string countyPrefix in snapCounties[0] )
			{
				foreach( SnapSegment segment in gisSegments )
				{
					if( segment.SegNum.StartsWith( countyPrefix ) )
					{
						numLACountySegments++;
					}
				}
			}
			int numStateCountySegments = 0;
			foreach( string countyPrefix in snapCounties[1] )
			{
				foreach( SnapSegment segment in gisSegments )
				{
					if( segment.SegNum.StartsWith( countyPrefix ) )
					{
						numStateCountySegments++;
					}
				}
			}
			// Set 1 is used only when no segment matches a set 0 prefix and some match set 1; e.g.
			// 0 and 40 matches give index 1, while 3 and 40 keep index 0.
			if( numLACountySegments == 0 && numStateCountySegments > 0 )
			{
				countySetIndex = 1;
			}
			
			ComputeSnappedMilesOiled( countySetIndex );
		}
		
		private void ComputeSnappedMilesOiled( int countySetIndex )
		{
			//
			// Write the oiled zones as they were read
			//
			WriteOiledZonesToMIEFile( gisZonesOiled );

			//
			// Give the snaps according to the new code
			//
			
			int numZonesOiled = gisZonesOiled.Count;
			// Counts only zones that have a segment, so the last progress line can show a number
			// below numZonesOiled.
			int pass2TraversalCount = 0;
			foreach( SnapZone zone in gisZonesOiled )
			{
				string key = zone.SegNum;
				// Zones without a segment are only collected; their attribute lengths are reported
				// after the loop.
				if( !gisSegmentsByName.ContainsKey( key ) )
				{
					zonesWithoutSegments.Add( zone );
					continue;
				}

				pass2TraversalCount++;
				AddOutputLine( true, false, false, string.Format( "pass 2 (add oiled pieces to total) zone {0} of {1}", pass2TraversalCount, numZonesOiled ) );
				
				SnapSegment segment = gisSegmentsByName[key];
				foreach( List<Point> pointList in zone.Points )
				{
					int l = pointList.Count - 1; // index limit
					for( int i = 0; i < l; i++ )
					{
						Point point1 = pointList[i];
						Point point2 = pointList[i + 1];

						// NOTE: pass 1 should have placed these into the segments, so if we have correct data it will not ever return -1.
						int subGeometryIndex1, pointIndex1;
						// Point1 is matched anywhere on the segment; point2 only on the same
						// sub-line, so the assert below holds whenever both are found.
						FindSegmentPointVeryCloseToZonePiecePoint( point1, segment, -1, out subGeometryIndex1, out pointIndex1 );
						if( subGeometryIndex1 == -1 )
						{
							AddOutputLine( true, false, false, "did not find subGeometryIndex1 for " + zone.ZoneId );
							continue;
						}

						// NOTE: pass 1 should have placed these into the segments, so if we have correct data it will not ever return -1.
						int subGeometryIndex2, pointIndex2;
						FindSegmentPointVeryCloseToZonePiecePoint( point2, segment, subGeometryIndex1, out subGeometryIndex2, out pointIndex2 );

						if( subGeometryIndex2 == -1 )
						{
							AddOutputLine( true, false, false, "did not find subGeometryIndex2 for " + zone.ZoneId );
							continue;
						}

						System.Diagnostics.Debug.Assert( subGeometryIndex2 == subGeometryIndex1 );

						// Both zone vertices snapped to the same segment vertex, so the piece
						// covers no segment length.
						if( pointIndex1 == pointIndex2 )
						{
							AddOutputLine( true, false, false, "pointIndex1 == pointIndex2 for " + zone.ZoneId );
							continue;
						}

						// Orders the indices so the walk runs from the lower to the higher vertex
						// whatever direction the zone was drawn in.
						int b = pointIndex1, e = pointIndex2;
						if( pointIndex2 < pointIndex1 )
						{
							b = pointIndex2;
							e = pointIndex1;
						}
						double sum = 0.0;
						for( int t = b; t < e; t++ )
						{
							sum += MyDistBetweenPointsInMeters( segment.SplitPoints[subGeometryIndex1][t], segment.SplitPoints[subGeometryIndex1][t + 1] );
						}
						// a sum much longer than the zone piece may mean the piece crosses an island mouth
						if( sum > MyDistBetweenPointsInMeters( point1, point2 ) * 1.5 )
						{
							// Reached when the walked length exceeds 1.5 times the straight zone
							// piece, e.g. 400 m walked for zone vertices 100 m apart; the first
							// and last vertex must be within 1 m for the sub-line to count as a
							// closed ring, otherwise the piece is dropped.
							double wpDist = MyDistBetweenPointsInMeters( segment.SplitPoints[subGeometryIndex1][0], segment.SplitPoints[subGeometryIndex1][segment.SplitPoints[subGeometryIndex1].Count - 1] );
							if( wpDist > 1.0 ) // the sub-line is not closed, so it can't be walked the other way round
							{
								continue;
							}

							// On a closed ring the other way round goes from e forward past the
							// end and wraps to b, so b and e are swapped.
							AddOutputLine( true, false, false, "assuming an island mouth crossing in " + zone.ZoneId );
							// we got an island crossing, so reverse the b and e indexes and try again
							int buf = b;
							b = e;
							e = buf;
							sum = 0.0;
							int index = b;
							// Trace with 6 vertices (index 5 repeats index 0), b=4, e=1: adds 4→5,
							// index 5 wraps to 0, adds 0→1, index 1 equals e and stops.
							while( true )
							{
								// skip the last point of the very last sublist, for circular segments
								if( index < segment.SplitPoints[subGeometryIndex1].Count - 1 )
								{
									sum += MyDistBetweenPointsInMeters( segment.SplitPoints[subGeometryIndex1][index], segment.SplitPoints[subGeometryIndex1][index + 1] );
								}

								// advance
								index++;

								// check done
								if( index == e )
								{
									break;
								}
								// skip the last point because it is the same coordinate as the first one, and we've already counted it
								if( index >= segment.SplitPoints[subGeometryIndex1].Count - 1 )
								{
									index = 0;
								}
								// check done
								if( index == e )
								{
									break;
								}
							}
							// If the other way round is also too long, the zone piece adds
							// nothing.
							if( sum > MyDistBetweenPointsInMeters( point1, point2 ) * 1.5 )
							{
								AddOutputLine( true, false, false, "even after reversing start/end indexes, we still get a line-segment blow-up in " + zone.ZoneId );
								continue;
							}
						}

						// Walks the same pieces as the sum above; without a swap b < e and the
						// loop stops at e before reaching the wrap.
						int k = b;
						while( true )
						{
							// skip the last point of the very last sublist, for circular segments
							if( k < segment.SplitPoints[subGeometryIndex1].Count - 1 )
							{
								// Key of the piece from vertex k to k+1 of this sub-line of this
								// segment.
								string potKey = key + "," + subGeometryIndex1.ToString() + "," + k.ToString();
								int whichMagicPot;
								// Every covered piece is offered to all four pots each time; only
								// the NOO rule below differs between them.
								for( whichMagicPot = 0; whichMagicPot < 4; whichMagicPot++ )
								{
									Dictionary<string, MagicPotValue> whichPot;
									List<MagicPotSegment> whichListPot;
									switch( whichMagicPot )
									{
										case 0:
											whichPot = magicPotA;
											whichListPot = magicPotSegmentsA;
											break;
										case 1:
											whichPot = magicPotB;
											whichListPot = magicPotSegmentsB;
											break;
										case 2:
											whichPot = magicPotC;
											whichListPot = magicPotSegmentsC;
											break;
										default:
											whichPot = magicPotD;
											whichListPot = magicPotSegmentsD;
											break;
									}

									// a zone with no ESI type of its own counts the segment's
									string safeEsiType = zone.ESIType;
									if( safeEsiType == "" )
									{
										safeEsiType = gisSegmentsByName[zone.SegNum].ESIType;
									}
									// For a piece already in the pot, the category and ESI counts
									// are raised for every zone, including NOO zones in pots A and
									// C.
									if( whichPot.ContainsKey( potKey ) )
									{
										MagicPotValue potValue = whichPot[potKey];
										if( potValue.OilCatDict.ContainsKey( zone.OilCatCode ) )
										{
											potValue.OilCatDict[zone.OilCatCode] += 1;
										}
										else
										{
											potValue.OilCatDict[zone.OilCatCode] = 1;
										}
										if( potValue.EsiTypeDict.ContainsKey( safeEsiType ) )
										{
											potValue.EsiTypeDict[safeEsiType] += 1;
										}
										else
										{
											potValue.EsiTypeDict[safeEsiType] = 1;
											}

										DateTime surveyDate = DateTime.MinValue;
										// A date that does not parse leaves DateTime.MinValue,
										// which never beats an existing date.
										DateTime.TryParse( zone.Date, out surveyDate );

										// skip stays true, and the updates below run, for every
										// zone except NOO zones in pots A and C, which only add to
										// the counts above.
										bool skip = true;
										if( ( whichPot == magicPotA || whichPot == magicPotC ) && zone.OilCatCode == "NOO" )
										{
											skip = false;
										}
										if( skip )
										{
											// A later survey wins; on the same date the heavier
											// category wins, e.g. Light (7) is replaced by Heavy
											// (9) from a zone surveyed the same day.
											if( surveyDate > potValue.MostRecentSurveyDate
												||
												( surveyDate == potValue.MostRecentSurveyDate && GetOilingValue( zone.OilCatCode ) > GetOilingValue( potValue.MostRecentOilingCat ) )
											)
											{
												potValue.MostRecentOilingCat = zone.OilCatCode;
												potValue.MostRecentSurveyDate = surveyDate;
												// The stage-III-only value is set only for surveys
												// on or after a fixed cutoff date and only when the
												// zone also wins as most recent; otherwise it keeps
												// its previous value, which starts as "".
												if( surveyDate >= new DateTime( 2010, 09, 01 ) )
												{
													potValue.MostRecentOilingCatStageIIIOnly = zone.OilCatCode;
												}
												potValue.MostRecentZoneName = zone.ZoneName;
											}
											// The maximum ignores dates: a heavier category always
											// replaces the stored one, e.g. Moderate (8) after
											// Light (7).
											if( GetOilingValue( zone.OilCatCode ) > GetOilingValue( potValue.MaxOilingCat ) )
											{
												potValue.MaxOilingCat = zone.OilCatCode;
												if( surveyDate >= new DateTime( 2010, 09, 01 ) )
												{
													potValue.MaxOilingCatStageIIIOnly = zone.OilCatCode;
												}
												potValue.MaxSurveyDate = surveyDate;
												potValue.MaxZoneName = zone.ZoneName;
											}
										}
									}
									else
									{
										// This is the first instance of the segment piece, so initialize it
										double pieceLength = MyDistBetweenPointsInMeters( segment.SplitPoints[subGeometryIndex1][k], segment.SplitPoints[subGeometryIndex1][k + 1] );
										// First time this piece is seen in this pot: its length is
										// taken once from the split vertices k and k+1, so later
										// zones over the same piece do not add length again.
										MagicPotValue potValue = new MagicPotValue();
										potValue.OilCatDict[zone.OilCatCode] = 1;
										potValue.DistInMeters = pieceLength;
										potValue.EsiTypeDict[safeEsiType] = 1;

										potValue.MostRecentOilingCat = zone.OilCatCode;
										DateTime surveyDate = DateTime.MinValue;
										DateTime.TryParse( zone.Date, out surveyDate );
										potValue.MostRecentSurveyDate = surveyDate;
										if( surveyDate >= new DateTime( 2010, 09, 01 ) )
										{
											potValue.MostRecentOilingCatStageIIIOnly = zone.OilCatCode;
										}

										potValue.MostRecentZoneName = zone.ZoneName;

										potValue.MaxOilingCat = zone.OilCatCode;
										if( surveyDate >= new DateTime( 2010, 09, 01 ) )
										{
											potValue.MaxOilingCatStageIIIOnly = zone.OilCatCode;
										}
										potValue.MaxSurveyDate = surveyDate;
										potValue.MaxZoneName = zone.ZoneName;


										// A piece first met through a NOO zone gets no entry in
										// pots A and C (the value built above is dropped), while B
										// and D record it.
										bool skip = true;
										if( ( whichPot == magicPotA || whichPot == magicPotC ) && zone.OilCatCode == "NOO" )
										{
											skip = false;
										}
										if( skip )
										{
											whichPot.Add( potKey, potValue );
											whichListPot.Add( new MagicPotSegment( potKey, segment.SplitPoints[subGeometryIndex1][k], segment.SplitPoints[subGeometryIndex1][k + 1] ) );
										}
									}
								}
							}

							// advance
							k++;
							// check done
							if( k == e )
							{
								break;
							}

							// skip the last point because it is the same coordinate as the first one, and we've already counted it
							if( k >= segment.SplitPoints[subGeometryIndex1].Count - 1 )
							{
								// Index Count-1 repeats index 0 on a closed ring, so the walk
								// jumps to 0 instead of counting that vertex again.
								k = 0;
							}
							// check done
							if( k == e )
							{
								break;
							}
						}

					}
				}
			}
			// These lengths come from the zones' ZoneLen attributes, not from any geometry.
			double sumOfZoneLengthsWithoutSegments = 0.0;
			foreach( SnapZone zone in zonesWithoutSegments )
			{
				sumOfZoneLengthsWithoutSegments += zone.Length;
			}
			AddOutputLine( true, false, false, "" );
			AddOutputLine( true, false, false, "zonesWithoutSegments in miles: " + ( sumOfZoneLengthsWithoutSegments / MILESTOMETERS ).ToString( "0.000" ) );

			// Order matters: each call overwrites the segments' oiled distances and writes its
			// per-county report from them before the next call.
			ComputeSnappedMilesOiledOutput( countySetIndex, "A", magicPotA, magicPotSegmentsA, false, false );
			ComputeSnappedMilesOiledOutput( countySetIndex, "B", magicPotB, magicPotSegmentsB, true, false );
			ComputeSnappedMilesOiledOutput( countySetIndex, "C", magicPotC, magicPotSegmentsC, false, true );
			ComputeSnappedMilesOiledOutput( countySetIndex, "D", magicPotD, magicPotSegmentsD, true, true );
		}

		/// <summary>
		/// Writes one pot's geometry files and its report: per-segment, per-habitat and
		/// per-county-category tables under three rules (maximum category, most recent category,
		/// most recent on or after the cutoff), then the per-county report.
		/// </summary>
		void ComputeSnappedMilesOiledOutput( int countySetIndex, string magicPotLetter, Dictionary<string, MagicPotValue> magicPot, List<MagicPotSegment> magicPotSegments, bool includeNooZones, bool nooZonesCountTowardLengthTotals )
		{
			// The MIE and shapefile hold every piece in the pot, before any NOO filtering of the
			// totals.
			WriteMagicPotToMIEFile( magicPotSegments, Path.Combine( outputDirectory, "magic-pot_" + fileDateMarker + "_" + magicPotLetter + ".MIE" ) );
			WriteMagicPotToShapeFile( magicPotSegments, magicPot, Path.Combine( outputDirectory, "OiledLineSegments_" + fileDateMarker + "_" + magicPotLetter + ".shp" ) );

			//
			// Compute oilings for the three oiling versions
			//

			double oiledDistanceMaxOiling = 0.0;
			double oiledDistanceMostRecentOiling = 0.0;
			double oiledDistanceMostRecentOilingStageIIIOnly = 0.0;
			foreach( MagicPotValue val in magicPot.Values )
			{
				// Unless NOO zones count toward length, a piece whose highest category is NOO
				// (only NOO zones covered it) is left out of the maximum-oiling total.
				if( nooZonesCountTowardLengthTotals || ( GetMaxOilingString( val.OilCatDict ) != "NOO" ) )
				{
					oiledDistanceMaxOiling += val.DistInMeters;
				}
				if( nooZonesCountTowardLengthTotals || ( val.MostRecentOilingCat != "NOO" ) )
				{
					oiledDistanceMostRecentOiling += val.DistInMeters;
				}
				// Pieces with no qualifying later survey have "" here and are never counted in the
				// stage-III-only totals.
				if( val.MostRecentOilingCatStageIIIOnly != "" && ( nooZonesCountTowardLengthTotals || ( val.MostRecentOilingCatStageIIIOnly != "NOO" ) ) )
				{
					oiledDistanceMostRecentOilingStageIIIOnly += val.DistInMeters;
				}
			}
			Dictionary<string, double> segSnappedValuesMaxOiling = new Dictionary<string, double>();
			Dictionary<string, double> segSnappedValuesMostRecentOiling = new Dictionary<string, double>();
			Dictionary<string, double> segSnappedValuesMostRecentOilingStageIIIOnly = new Dictionary<string, double>();
			foreach( string dictKey in magicPot.Keys )
			{
				MagicPotValue value = magicPot[dictKey];
				// The segment name is the part of the key before the first comma.
				string segmentKey = dictKey.Split( ",".ToCharArray() )[0];
				if( nooZonesCountTowardLengthTotals || ( GetMaxOilingString( value.OilCatDict ) != "NOO" ) )
				{
					if( segSnappedValuesMaxOiling.ContainsKey( segmentKey ) )
					{
						segSnappedValuesMaxOiling[segmentKey] += value.DistInMeters;
					}
					else
					{
						segSnappedValuesMaxOiling[segmentKey] = value.DistInMeters;
					}
				}
				if( nooZonesCountTowardLengthTotals || ( value.MostRecentOilingCat != "NOO" ) )
				{
					if( segSnappedValuesMostRecentOiling.ContainsKey( segmentKey ) )
					{
						segSnappedValuesMostRecentOiling[segmentKey] += value.DistInMeters;
					}
					else
					{
						segSnappedValuesMostRecentOiling[segmentKey] = value.DistInMeters;
					}
				}
				if( value.MostRecentOilingCatStageIIIOnly != "" && ( nooZonesCountTowardLengthTotals || ( value.MostRecentOilingCatStageIIIOnly != "NOO" ) ) )
				{
					if( segSnappedValuesMostRecentOilingStageIIIOnly.ContainsKey( segmentKey ) )
					{
						segSnappedValuesMostRecentOilingStageIIIOnly[segmentKey] += value.DistInMeters;
					}
					else
					{
						segSnappedValuesMostRecentOilingStageIIIOnly[segmentKey] = value.DistInMeters;
					}
				}
			}
			// Segments with no pieces are reset to 0, so values from the previous pot's call never
			// carry over.
			foreach( SnapSegment segment in gisSegments )
			{
				if( segSnappedValuesMaxOiling.ContainsKey( segment.SegNum ) )
				{
					segment.OiledDistanceInMetersMaxOiling = segSnappedValuesMaxOiling[segment.SegNum];
				}
				else
				{
					segment.OiledDistanceInMetersMaxOiling = 0;
				}
				if( segSnappedValuesMostRecentOiling.ContainsKey( segment.SegNum ) )
				{
					segment.OiledDistanceInMetersMostRecentOiling = segSnappedValuesMostRecentOiling[segment.SegNum];
				}
				else
				{
					segment.OiledDistanceInMetersMostRecentOiling = 0;
				}
				if( segSnappedValuesMostRecentOilingStageIIIOnly.ContainsKey( segment.SegNum ) )
				{
					segment.OiledDistanceInMetersMostRecentOilingStageIIIOnly = segSnappedValuesMostRecentOilingStageIIIOnly[segment.SegNum];
				}
				else
				{
					segment.OiledDistanceInMetersMostRecentOilingStageIIIOnly = 0;
				}
			}

			//
			// Output actual lengths
			//

			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "--------" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "Segment oiling lengths using MAX OILING" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "segName\tsnappedLength (m)\tsnappedLength (m) rounded" );
			// Segment names are sorted before writing so each table lists segments in a stable
			// order.
			List<string> segNames = new List<string>( segSnappedValuesMaxOiling.Keys );
			segNames.Sort();
			foreach( string segName in segNames )
			{
				AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, segName + "\t" + segSnappedValuesMaxOiling[segName].ToString( "0.000" ) + "\t" + segSnappedValuesMaxOiling[segName].ToString( "0.0" ) );
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );

			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "Segment oiling lengths using MOST-RECENT OILING" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "segName\tsnappedLength (m)\tsnappedLength (m) rounded" );
			segNames = new List<string>( segSnappedValuesMostRecentOiling.Keys );
			segNames.Sort();
			foreach( string segName in segNames )
			{
				AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, segName + "\t" + segSnappedValuesMostRecentOiling[segName].ToString( "0.000" ) + "\t" + segSnappedValuesMostRecentOiling[segName].ToString( "0.0" ) );
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );

			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "Segment oiling lengths using MOST-RECENT OILING STAGE III ONLY" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "segName\tsnappedLength (m)\tsnappedLength (m) rounded" );
			segNames = new List<string>( segSnappedValuesMostRecentOilingStageIIIOnly.Keys );
			segNames.Sort();
			foreach( string segName in segNames )
			{
				AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, segName + "\t" + segSnappedValuesMostRecentOilingStageIIIOnly[segName].ToString( "0.000" ) + "\t" + segSnappedValuesMostRecentOilingStageIIIOnly[segName].ToString( "0.0" ) );
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "--------" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );

			//
			// Output the footer report
			//

			double milesMaxOiling = oiledDistanceMaxOiling / MILESTOMETERS;
			double milesMostRecentOiling = oiledDistanceMostRecentOiling / MILESTOMETERS;
			double milesMostRecentOilingStageIIIOnly = oiledDistanceMostRecentOilingStageIIIOnly / MILESTOMETERS;
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "snappedZones miles using MAX OILING: " + milesMaxOiling.ToString( "0.000" ) );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "snappedZones miles using MOST-RECENT OILING: " + milesMostRecentOiling.ToString( "0.000" ) );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "snappedZones miles using MOST-RECENT OILING STAGE III ONLY: " + milesMostRecentOilingStageIIIOnly.ToString( "0.000" ) );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );
			

			Dictionary<string, double> habitatValuesMaxOiling = new Dictionary<string, double>();
			Dictionary<string, double> habitatValuesMostRecentOiling = new Dictionary<string, double>();
			Dictionary<string, double> habitatValuesMostRecentOilingStageIIIOnly = new Dictionary<string, double>();
			foreach( string dictKey in magicPot.Keys )
			{
				MagicPotValue value = magicPot[dictKey];
				// State is the first two characters of the segment name and habitat comes from the
				// piece's most common ESI type.
				string segmentKey = dictKey.Split( ",".ToCharArray() )[0];
				string stateKey = segmentKey.Substring( 0, 2 );
				string habitatKey = GetHabitatNameFromESIType( GetMajorityString( value.EsiTypeDict ) );
				// The category part of the key is always the maximum category, also in the
				// most-recent tables; only the NOO filter differs between the three tables.
				string oilingKey = GetMaxOilingString( value.OilCatDict );
				string bigKey = stateKey + "\t" + habitatKey + "\t" + oilingKey;
				if( nooZonesCountTowardLengthTotals || ( GetMaxOilingString( value.OilCatDict ) != "NOO" ) )
				{
					if( !habitatValuesMaxOiling.ContainsKey( bigKey ) )
					{
						habitatValuesMaxOiling[bigKey] = 0.0;
					}
					habitatValuesMaxOiling[bigKey] += value.DistInMeters / MILESTOMETERS;
				}
				if( nooZonesCountTowardLengthTotals || ( value.MostRecentOilingCat != "NOO" ) )
				{
					if( !habitatValuesMostRecentOiling.ContainsKey( bigKey ) )
					{
						habitatValuesMostRecentOiling[bigKey] = 0.0;
					}
					habitatValuesMostRecentOiling[bigKey] += value.DistInMeters / MILESTOMETERS;
				}
				if( value.MostRecentOilingCatStageIIIOnly != "" && ( nooZonesCountTowardLengthTotals || ( value.MostRecentOilingCatStageIIIOnly != "NOO" ) ) )
				{
					if( !habitatValuesMostRecentOilingStageIIIOnly.ContainsKey( bigKey ) )
					{
						habitatValuesMostRecentOilingStageIIIOnly[bigKey] = 0.0;
					}
					habitatValuesMostRecentOilingStageIIIOnly[bigKey] += value.DistInMeters / MILESTOMETERS;
				}
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "--------" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "By-habitat oiling lengths using MAX OILING" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "State\tHabitat\tCategory\tSnapped Length (mi)\tSnapped Length (mi) rounded" );
			// Only the chosen set's states and the listed habitats and categories are printed;
			// keys for any other state are summed above but not written.
			foreach( string stateName in snapStates[countySetIndex] )
			{
				foreach( string habitatName in new string[] { "Beach", "Marsh", "Other" } )
				{
					foreach( string oilCat in new string[] { "Heavy", "Moderate", "Light", "Very_Light", "Heavy_TB", "Mod_TB", "Light_TB", "Neg_TB", "NOO" } )
					{
						string combinedKey = stateName + "\t" + habitatName + "\t" + oilCat;
						if( !habitatValuesMaxOiling.ContainsKey( combinedKey ) )
						{
							continue;
						}
						AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, combinedKey + "\t" + habitatValuesMaxOiling[combinedKey].ToString( "0.000" ) + "\t" + habitatValuesMaxOiling[combinedKey].ToString( "0.0" ) );
					}
				}
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );

			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "By-habitat oiling lengths using MOST-RECENT OILING" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "County\tHabitat\tSnapped Length (mi)\tSnapped Length (mi) rounded" );
			foreach( string stateName in snapStates[countySetIndex] )
			{
				foreach( string habitatName in new string[] { "Beach", "Marsh", "Other" } )
				{
					foreach( string oilCat in new string[] { "Heavy", "Moderate", "Light", "Very_Light", "Heavy_TB", "Mod_TB", "Light_TB", "Neg_TB", "NOO" } )
					{
						string combinedKey = stateName + "\t" + habitatName + "\t" + oilCat;
						if( !habitatValuesMostRecentOiling.ContainsKey( combinedKey ) )
						{
							continue;
						}
						AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, combinedKey + "\t" + habitatValuesMostRecentOiling[combinedKey].ToString( "0.000" ) + "\t" + habitatValuesMostRecentOiling[combinedKey].ToString( "0.0" ) );
					}
				}
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );

			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "By-habitat oiling lengths using MOST-RECENT OILING STAGE III ONLY" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "County\tHabitat\tSnapped Length (mi)\tSnapped Length (mi) rounded" );
			foreach( string stateName in snapStates[countySetIndex] )
			{
				foreach( string habitatName in new string[] { "Beach", "Marsh", "Other" } )
				{
					foreach( string oilCat in new string[] { "Heavy", "Moderate", "Light", "Very_Light", "Heavy_TB", "Mod_TB", "Light_TB", "Neg_TB", "NOO" } )
					{
						string combinedKey = stateName + "\t" + habitatName + "\t" + oilCat;
						if( !habitatValuesMostRecentOilingStageIIIOnly.ContainsKey( combinedKey ) )
						{
							continue;
						}
						AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, combinedKey + "\t" + habitatValuesMostRecentOilingStageIIIOnly[combinedKey].ToString( "0.000" ) + "\t" + habitatValuesMostRecentOilingStageIIIOnly[combinedKey].ToString( "0.0" ) );
					}
				}
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "--------" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );

			//
			// BY COUNTY, BY-CATEGORY LENGTHS
			//

			Dictionary<string, double> categoryValuesMaxOiling = new Dictionary<string, double>();
			// These county-by-category tables apply no NOO filter, unlike the tables above; the
			// county is the first four characters of the segment name.
			Dictionary<string, double> categoryValuesMostRecentOiling = new Dictionary<string, double>();
			Dictionary<string, double> categoryValuesMostRecentOilingStageIIIOnly = new Dictionary<string, double>();
			foreach( string dictKey in magicPot.Keys )
			{
				MagicPotValue value = magicPot[dictKey];
				string segmentKey = dictKey.Split( ",".ToCharArray() )[0];
				string countyKey = segmentKey.Substring( 0, 4 );
				string oilingKey = GetMaxOilingString( value.OilCatDict );
				string bigKey = countyKey + "\t" + oilingKey;
				if( !categoryValuesMaxOiling.ContainsKey( bigKey ) )
				{
					categoryValuesMaxOiling[bigKey] = 0.0;
				}
				categoryValuesMaxOiling[bigKey] += value.DistInMeters / MILESTOMETERS;

				// Here the most-recent table is keyed by the most-recent category itself, not by
				// the maximum.
				string bigKey2 = countyKey + "\t" + value.MostRecentOilingCat;
				if( !categoryValuesMostRecentOiling.ContainsKey( bigKey2 ) )
				{
					categoryValuesMostRecentOiling[bigKey2] = 0.0;
				}
				categoryValuesMostRecentOiling[bigKey2] += value.DistInMeters / MILESTOMETERS;

				if( value.MostRecentOilingCatStageIIIOnly != "" )
				{
					string bigKey3 = countyKey + "\t" + value.MostRecentOilingCatStageIIIOnly;
					if( !categoryValuesMostRecentOilingStageIIIOnly.ContainsKey( bigKey3 ) )
					{
						categoryValuesMostRecentOilingStageIIIOnly[bigKey3] = 0.0;
					}
					categoryValuesMostRecentOilingStageIIIOnly[bigKey3] += value.DistInMeters / MILESTOMETERS;
				}
			}

			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "--------" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "By-category oiling lengths using MAX OILING" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "County\tOiling Category\tSnapped Length (mi)\tSnapped Length (mi) rounded" );
			// Only counties in the chosen set are printed, and only for listed categories.
			foreach( string county in snapCounties[countySetIndex] )
			{
				foreach( string oilCat in new string[] { "Heavy", "Moderate", "Light", "Very_Light", "Heavy_TB", "Mod_TB", "Light_TB", "Neg_TB", "NOO", "Undefined" } )
				{
					string bigKey = county + "\t" + oilCat;
					if( !categoryValuesMaxOiling.ContainsKey( bigKey ) )
					{
						continue;
					}
					AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, bigKey + "\t" + categoryValuesMaxOiling[bigKey].ToString( "0.000" ) + "\t" + categoryValuesMaxOiling[bigKey].ToString( "0.0" ) );
				}
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );

			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "By-category oiling lengths using MOST-RECENT OILING" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "County\tOiling Category\tSnapped Length (mi)\tSnapped Length (mi) rounded" );
			foreach( string county in snapCounties[countySetIndex] )
			{
				foreach( string oilCat in new string[] { "Heavy", "Moderate", "Light", "Very_Light", "Heavy_TB", "Mod_TB", "Light_TB", "Neg_TB", "NOO", "Undefined" } )
				{
					string bigKey = county + "\t" + oilCat;
					if( !categoryValuesMostRecentOiling.ContainsKey( bigKey ) )
					{
						continue;
					}
					AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, bigKey + "\t" + categoryValuesMostRecentOiling[bigKey].ToString( "0.000" ) + "\t" + categoryValuesMostRecentOiling[bigKey].ToString( "0.0" ) );
				}
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );

			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "By-category oiling lengths using MOST-RECENT OILING STAGE III ONLY" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "County\tOiling Category\tSnapped Length (mi)\tSnapped Length (mi) rounded" );
			foreach( string county in snapCounties[countySetIndex] )
			{
				foreach( string oilCat in new string[] { "Heavy", "Moderate", "Light", "Very_Light", "Heavy_TB", "Mod_TB", "Light_TB", "Neg_TB", "NOO", "Undefined" } )
				{
					string bigKey = county + "\t" + oilCat;
					if( !categoryValuesMostRecentOilingStageIIIOnly.ContainsKey( bigKey ) )
					{
						continue;
					}
					AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, bigKey + "\t" + categoryValuesMostRecentOilingStageIIIOnly[bigKey].ToString( "0.000" ) + "\t" + categoryValuesMostRecentOilingStageIIIOnly[bigKey].ToString( "0.0" ) );
				}
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "--------" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );

			//
			// COUNTY REPORT
			//

			SnappedZoneReportOutput( countySetIndex, magicPot, magicPotSegments, segSnappedValuesMaxOiling, segSnappedValuesMostRecentOiling, segSnappedValuesMostRecentOilingStageIIIOnly, includeNooZones, nooZonesCountTowardLengthTotals );
		}
		
		/// <summary>
		/// Writes the per-county totals from the oiled distances that
		/// ComputeSnappedMilesOiledOutput has just stored on gisSegments.
		/// </summary>
		void SnappedZoneReportOutput( int countySetIndex, Dictionary<string, MagicPotValue> magicPot, List<MagicPotSegment> magicPotSegments, Dictionary<string, double> segSnappedValuesMaxOiling, Dictionary<string, double> segSnappedValuesMostRecentOiling, Dictionary<string, double> segSnappedValuesMostRecentOilingStageIIIOnly, bool includeNooZones, bool nooZonesCountTowardLengthTotals )
		{
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "------------------------------------------------------" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "------------------------------------------------------" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "Snapped Zone Report" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "------------------------------------------------------" );

			//
			// THE BY-COUNTY REPORT WORKS OFF OF gisSegments, NOT THE MAGIC POT
			//

			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "By-county oiling lengths using MAX OILING" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "County/Parish\tSnapped oiled shoreline (mi)\tSnapped oiled shoreline (mi) rounded" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );
			double grandTotal = 0.0;
			// A segment counts for every county whose prefix it starts with, and segments matching
			// none of the set's prefixes are not in any total; the grand total adds the county
			// miles.
			foreach( string countyPrefix in snapCounties[countySetIndex] )
			{
				double countyTotal = 0.0;
				foreach( SnapSegment segment in gisSegments )
				{
					if( segment.SegNum.StartsWith( countyPrefix ) )
					{
						countyTotal += segment.OiledDistanceInMetersMaxOiling;
					}
				}
				AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, String.Format( "{0}\t{1}\t{2}", countyPrefix, ( countyTotal / MILESTOMETERS ).ToString( "0.000" ), ( countyTotal / MILESTOMETERS ).ToString( "0.0" ) ) );
				grandTotal += countyTotal / MILESTOMETERS;
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, String.Format( "Total\t{0}\t{1}", grandTotal.ToString( "0.000" ), grandTotal.ToString( "0.0" ) ) );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );

			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "By-county oiling lengths using MOST-RECENT OILING" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "County/Parish\tSnapped oiled shoreline (mi)\tSnapped oiled shoreline (mi) rounded" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );
			grandTotal = 0.0;
			foreach( string countyPrefix in snapCounties[countySetIndex] )
			{
				double countyTotal = 0.0;
				foreach( SnapSegment segment in gisSegments )
				{
					if( segment.SegNum.StartsWith( countyPrefix ) )
					{
						countyTotal += segment.OiledDistanceInMetersMostRecentOiling;
					}
				}
				AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, String.Format( "{0}\t{1}\t{2}", countyPrefix, ( countyTotal / MILESTOMETERS ).ToString( "0.000" ), ( countyTotal / MILESTOMETERS ).ToString( "0.0" ) ) );
				grandTotal += countyTotal / MILESTOMETERS;
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, String.Format( "Total\t{0}\t{1}", grandTotal.ToString( "0.000" ), grandTotal.ToString( "0.0" ) ) );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );

			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "By-county oiling lengths using MOST-RECENT OILING STAGE III ONLY" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "County/Parish\tSnapped oiled shoreline (mi)\tSnapped oiled shoreline (mi) rounded" );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );
			grandTotal = 0.0;
			foreach( string countyPrefix in snapCounties[countySetIndex] )
			{
				double countyTotal = 0.0;
				foreach( SnapSegment segment in gisSegments )
				{
					if( segment.SegNum.StartsWith( countyPrefix ) )
					{
						countyTotal += segment.OiledDistanceInMetersMostRecentOilingStageIIIOnly;
					}
				}
				AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, String.Format( "{0}\t{1}\t{2}", countyPrefix, ( countyTotal / MILESTOMETERS ).ToString( "0.000" ), ( countyTotal / MILESTOMETERS ).ToString( "0.0" ) ) );
				grandTotal += countyTotal / MILESTOMETERS;
			}
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, String.Format( "Total\t{0}\t{1}", grandTotal.ToString( "0.000" ), grandTotal.ToString( "0.0" ) ) );
			AddOutputLine( false, includeNooZones, nooZonesCountTowardLengthTotals, "" );
		}
		

		/// <summary>
		/// Returns the key with the highest count; ties keep the first key in enumeration order,
		/// and an empty dictionary gives "".
		/// </summary>
		private string GetMajorityString( Dictionary<string, int> dictionary )
		{
			string bestKey = "";
			int bestValue = 0;
			foreach( string key in dictionary.Keys )
			{
				int val = dictionary[key];
				if( val > bestValue )
				{
					bestKey = key;
					bestValue = val;
				}
			}
			return bestKey;
		}

		/// <summary>
		/// Returns the heaviest category present regardless of its count, e.g. {Light: 3, Heavy: 1}
		/// gives Heavy; codes that rank 0 are never chosen, so a dictionary of only such codes
		/// gives "".
		/// </summary>
		private string GetMaxOilingString( Dictionary<string, int> dictionary )
		{
			string bestKey = "";
			int bestValue = 0;
			foreach( string key in dictionary.Keys )
			{
				int val = GetOilingValue( key );
				if( val > bestValue )
				{
					bestKey = key;
					bestValue = val;
				}
			}
			return bestKey;
		}

		// heavier oiling gets a higher value; unknown categories get 0
		private int GetOilingValue( string oilingCat )
		{
			string[] safeOilCatsHighestToLowest = new string[] { "Heavy", "Moderate", "Light", "Very_Light", "Heavy_TB", "Mod_TB", "Light_TB", "Neg_TB", "NOO" };
			for( int i = 0; i < safeOilCatsHighestToLowest.Length; i++ )
			{
				if( safeOilCatsHighestToLowest[i] == oilingCat )
				{
					// Heavy ranks 9, Moderate 8, down to NOO at 1; any other text, matched
					// case-sensitively, ranks 0.
					return safeOilCatsHighestToLowest.Length - i;
				}
			}
			return 0;
		}

		private string GetHabitatNameFromESIType( string esiType )
		{
			// Exact match on the ESI code; any other code, including "", falls into "Other".
			switch( esiType )
			{
				case "10A":
				case "10B":
				case "10C":
				case "10D":
					return "Marsh";
				case "3A":
				case "3B":
				case "4":
				case "5":
				case "6":
				case "6A":
					return "Beach";
				default:
					return "Other";
			}
		}




		//
		// Logging
		//

		private void AddOutputLine( bool log, bool includeNooZones, bool nooZonesCountTowardLengthTotals, string s )
		{
			// log=true sends the line to the form and the log file; otherwise the two flags pick
			// one report: (false,false)=A, (true,false)=B, (false,true)=C, (true,true)=D.
			if( log )
			{
				SnapForm.AddOutputText( s );
				// Each call opens, appends to and closes the file, so lines are on disk even if
				// the run stops early.
				File.AppendAllText( outputLogPath, s + "\r\n" );
			}
			else
			{
				if( includeNooZones )
				{
					if( nooZonesCountTowardLengthTotals )
					{
						File.AppendAllText( outputDPath, s + "\r\n" );
					}
					else
					{
						File.AppendAllText( outputBPath, s + "\r\n" );
					}
				}
				else
				{
					if( nooZonesCountTowardLengthTotals )
					{
						File.AppendAllText( outputCPath, s + "\r\n" );
					}
					else
					{
						File.AppendAllText( outputAPath, s + "\r\n" );
					}
				}
			}
		}

		//
		// Output MapInfo Interchange Format (*.MIE) files
		//

		private void WriteOiledZonesToMIEFile( List<SnapZone> oiledZones )
		{
			// Writes each oiled zone as one polyline record in MapInfo interchange text, all its
			// sub-lines inside one record labelled with the zone id.
			List<string> lines = new List<string>();
			foreach( SnapZone zone in oiledZones )
			{
				lines.Add( "\"\" \"\" \"\" \"08/16/10\" 2" );
				lines.Add( String.Format( "\"\" \"{0}\" 0 \"oiled-zones\" \"User's map\" POLYLINE \"-1\" 0 \"\" 0 ONLY 0", zone.ZoneId ) );
				lines.Add( "BLACK 1 BLACK WHITE { " );
				foreach( List<Point> pointList in zone.Points )
				{
					if( pointList.Count == 0 )
					{
						continue;
					}

					// Doubled braces are literal braces in String.Format; each sub-line starts
					// with FROM and continues with TO.
					lines.Add( String.Format( "{{ FROM {0} {1} }} ", pointList[0].X, pointList[0].Y ) );
					for( int i = 1; i < pointList.Count; i++ )
					{
						lines.Add( String.Format( "{{ TO {0} {1} }} ", pointList[i].X, pointList[i].Y ) );
					}
				}
				lines.Add( "}" );
			}
			File.WriteAllLines( Path.Combine( outputDirectory, "oiled-zones_" + fileDateMarker + ".MIE" ), lines.ToArray() );
		}

		private void WriteMagicPotToMIEFile( List<MagicPotSegment> magicPotSegments, string filePath )
		{
			// Writes one two-point polyline record per pot piece, labelled with its key, in the
			// order the pieces were first added.
			using( StreamWriter sw = new StreamWriter( filePath ) )
			{
				foreach( MagicPotSegment segment in magicPotSegments )
				{
					StringBuilder sb = new StringBuilder();
					sb.AppendLine( "\"\" \"\" \"\" \"08/16/10\" 2" );
					sb.AppendLine( String.Format( "\"\" \"{0}\" 0 \"magic-pot\" \"User's map\" POLYLINE \"-1\" 0 \"\" 0 ONLY 0", segment.Key ) );
					sb.AppendLine( String.Format( "BLACK 1 BLACK WHITE {{ {{ FROM {0} {1} }} {{ TO {2} {3} }} }}", segment.Wp1.X, segment.Wp1.Y, segment.Wp2.X, segment.Wp2.Y ) );
					sb.AppendLine();
					sw.Write( sb.ToString() );
				}
				sw.Close();
			}
		}

		/// <summary>
		/// Writes one line feature per pot piece with its key parts, length and most-recent and
		/// maximum results, plus a text file listing each piece's recomputed length and the total.
		/// </summary>
		private void WriteMagicPotToShapeFile( List<MagicPotSegment> magicPotSegments, Dictionary<string, MagicPotValue> magicPot, string filePath )
		{
			double debugLength = 0.0;

			// Create output driver
			Driver drv = Ogr.GetDriverByName( "ESRI Shapefile" );
			DataSource ds = drv.CreateDataSource( filePath, null );
			// Create the shapefile layer
			Layer layer = ds.CreateLayer( "oiling", null, wkbGeometryType.wkbLineString, null );
			// Define fields
			FieldDefn segment_FieldDefn = new FieldDefn( "segment", FieldType.OFTString );
			segment_FieldDefn.SetWidth( 32 );
			FieldDefn subgeo_ind_FieldDefn = new FieldDefn( "subgeo_ind", FieldType.OFTInteger );
			subgeo_ind_FieldDefn.SetWidth( 32 );
			FieldDefn point_ind_FieldDefn = new FieldDefn( "point_ind", FieldType.OFTInteger );
			point_ind_FieldDefn.SetWidth( 32 );
			FieldDefn length_m_FieldDefn = new FieldDefn( "length_m", FieldType.OFTReal );
			length_m_FieldDefn.SetWidth( 32 );
			length_m_FieldDefn.SetPrecision( 6 );
			FieldDefn mr_oiling_FieldDefn = new FieldDefn( "mr_oiling", FieldType.OFTString );
			mr_oiling_FieldDefn.SetWidth( 32 );
			FieldDefn mr_oiling3_FieldDefn = new FieldDefn( "mr_oiling3", FieldType.OFTString );
			mr_oiling3_FieldDefn.SetWidth( 32 );
			FieldDefn mr_date_FieldDefn = new FieldDefn( "mr_date", FieldType.OFTString );
			mr_date_FieldDefn.SetWidth( 32 );
			FieldDefn mr_zone_FieldDefn = new FieldDefn( "mr_zone", FieldType.OFTString );
			mr_zone_FieldDefn.SetWidth( 32 );
			FieldDefn max_oiling_FieldDefn = new FieldDefn( "max_oiling", FieldType.OFTString );
			max_oiling_FieldDefn.SetWidth( 32 );
			FieldDefn max_oil3_FieldDefn = new FieldDefn( "max_oil3", FieldType.OFTString );
			max_oil3_FieldDefn.SetWidth( 32 );
			FieldDefn max_date_FieldDefn = new FieldDefn( "max_date", FieldType.OFTString );
			max_date_FieldDefn.SetWidth( 32 );
			FieldDefn max_zone_FieldDefn = new FieldDefn( "max_zone", FieldType.OFTString );
			max_zone_FieldDefn.SetWidth( 32 );
			// Create the fields
			layer.CreateField( segment_FieldDefn, 1 );
			layer.CreateField( subgeo_ind_FieldDefn, 1 );
			layer.CreateField( point_ind_FieldDefn, 1 );
			layer.CreateField( length_m_FieldDefn, 1 );
			layer.CreateField( mr_oiling_FieldDefn, 1 );
			layer.CreateField( mr_oiling3_FieldDefn, 1 );
			layer.CreateField( mr_date_FieldDefn, 1 );
			layer.CreateField( mr_zone_FieldDefn, 1 );
			layer.CreateField( max_oiling_FieldDefn, 1 );
			layer.CreateField( max_oil3_FieldDefn, 1 );
			layer.CreateField( max_date_FieldDefn, 1 );
			layer.CreateField( max_zone_FieldDefn, 1 );

			// The computations file sits next to the shapefile, named by replacing ".shp" in the
			// path.
			using( StreamWriter swDebug = new StreamWriter( filePath.Replace( ".shp", "_computations.txt" ) ) )
			{
				foreach( MagicPotSegment segment in magicPotSegments )
				{
					//
					// Create the attributes (from what we have access to)
					//
					MagicPotValue value = magicPot[segment.Key];
					Feature feature = new Feature( layer.GetLayerDefn() );
					string[] splitKeys = segment.Key.Split( ",".ToCharArray() );
					feature.SetField( "segment", splitKeys[0] );
					int x = 0;
					// Key parts two and three are the sub-line and point indices written in pass
					// 2, so they parse as integers.
					Int32.TryParse( splitKeys[1], out x );
					feature.SetField( "subgeo_ind", x );
					Int32.TryParse( splitKeys[2], out x );
					feature.SetField( "point_ind", x );
					feature.SetField( "length_m", value.DistInMeters );
					feature.SetField( "mr_oiling", value.MostRecentOilingCat );
					feature.SetField( "mr_oiling3", value.MostRecentOilingCatStageIIIOnly );
					feature.SetField( "mr_date", value.MostRecentSurveyDate.ToString( "yyyyMMdd" ) );
					feature.SetField( "mr_zone", value.MostRecentZoneName );
					// Cross-checks the incrementally kept maximum against the maximum recomputed
					// from the category counts, and logs a warning when they differ.
					if( value.MaxOilingCat != GetMaxOilingString( value.OilCatDict ) )
					{
						AddOutputLine( true, false, false, "WARNING: v.MaxOilingCat != GetMaxOilingString( v.OilCatDict ) for key = " + segment.Key );
					}
					feature.SetField( "max_oiling", value.MaxOilingCat );
					feature.SetField( "max_oil3", value.MaxOilingCatStageIIIOnly );
					feature.SetField( "max_date", value.MaxSurveyDate.ToString( "yyyyMMdd" ) );
					feature.SetField( "max_zone", value.MaxZoneName );

					//
					// Create output LineString
					//
					Geometry line = new Geometry( wkbGeometryType.wkbLineString );
					line.AddPoint_2D( segment.Wp1.X, segment.Wp1.Y );
					line.AddPoint_2D( segment.Wp2.X, segment.Wp2.Y );
					feature.SetGeometry( line );
					layer.CreateFeature( feature );

					double pieceLength = MyDistBetweenPointsInMeters( segment.Wp1, segment.Wp2 );
					swDebug.WriteLine( String.Format( "({0}, {1}) to ({2}, {3}) = {4}", segment.Wp1.X, segment.Wp1.Y, segment.Wp2.X, segment.Wp2.Y, pieceLength ) );
					debugLength += pieceLength;
				}

				// Disposing the data source writes the shapefile out before the totals are added
				// to the text file.
				ds.Dispose();

				swDebug.WriteLine();
				swDebug.WriteLine( "Total length = " + debugLength.ToString() + " meters" );
				swDebug.WriteLine( "Total length = " + ( debugLength / MILESTOMETERS ).ToString() + " miles" );

				swDebug.Close();
			}
		}




		//
		// INNER CLASS DEFINITIONS
		//

		public class Point
		{
			/// <summary>
			/// Points are mutable reference objects: the bounds code changes Min and Max in place,
			/// and the pass 1 asserts compare points by reference.
			/// </summary>
			public double X;
			public double Y;

			public Point( double x, double y )
			{
				X = x;
				Y = y;
			}
			public Point( Point p )
			{
				X = p.X;
				Y = p.Y;
			}
		};

		public class Rect
		{
			/// <summary>
			/// Both corners start at (0,0); ReadGISGeometry replaces them before use.
			/// </summary>
			public Point Min = new Point( 0, 0 );
			public Point Max = new Point( 0, 0 );

			public Rect()
			{
			}
			public Rect( Point min, Point max )
			{
				Min = new Point( min );
				Max = new Point( max );
			}
			public Rect( Rect r )
			{
				Min = new Point( r.Min );
				Max = new Point( r.Max );
			}
		};

		/// <summary>
		/// Points is the geometry as read, SplitPoints the densified copy that pass 1 inserts snap
		/// vertices into and pass 2 walks; SubBounds are index-aligned with both.
		/// </summary>
		public class SnapSegment
		{
			public double LengthFromAttribute;
			public double MyLength;
			public string OperationalDivisionId = "";
			public string SegNum = "";
			/// <summary>
			/// Overwritten for each pot's report by ComputeSnappedMilesOiledOutput.
			/// </summary>
			public double OiledDistanceInMetersMaxOiling = 0;
			public double OiledDistanceInMetersMostRecentOiling = 0;
			public double OiledDistanceInMetersMostRecentOilingStageIIIOnly = 0;
			public string ESIType = "";
			public string ParentSegmentId = "";
			public List<List<Point>> Points = new List<List<Point>>();
			public Rect FullBounds = new Rect();
			public List<Rect> SubBounds = new List<Rect>();
			public List<List<Point>> SplitPoints = new List<List<Point>>();
		};

		public class SnapZone
		{
			public string ZoneId = "";
			public string SurveyId = "";
			public string SegNum = "";
			public string Date = "";
			public string ZoneName = "";
			/// <summary>
			/// Taken from the ZoneLen attribute, not from the geometry.
			/// </summary>
			public double Length;
			public string OilCatCode = "";
			public string ESIType = "";
			public List<List<Point>> Points = new List<List<Point>>();
			public Rect FullBounds = new Rect();
			public List<Rect> SubBounds = new List<Rect>();

			// for diagnostic/debugging use only
			public string GetDiagnosticDescription()
			{
				return ZoneId + "," + SurveyId + "," + SegNum + "," + Date + "," + ZoneName + "," + Length.ToString() + "," + OilCatCode + "," + ESIType;
			}

			// necessary to create copies of the zones which also have to go into other segments (ie. child zones, which have to go into parent segments)
			public SnapZone Clone()
			{
				// Copies strings and numbers and rebuilds every point list and rectangle, so
				// points and bounds are separate objects from the original's.
				SnapZone result = new SnapZone();
				result.ZoneId = this.ZoneId;
				result.SurveyId = this.SurveyId;
				result.SegNum = this.SegNum;
				result.Date = this.Date;
				result.ZoneName = this.ZoneName;
				result.Length = this.Length;
				result.OilCatCode = this.OilCatCode;
				result.ESIType = this.ESIType;

				result.Points = new List<List<Point>>();
				foreach( List<Point> oldList in this.Points )
				{
					List<Point> newList = new List<Point>();
					foreach( Point oldPoint in oldList )
					{
						newList.Add( new Point( oldPoint ) );
					}
					result.Points.Add( newList );
				}

				result.FullBounds = new Rect( this.FullBounds );

				result.SubBounds = new List<Rect>();
				foreach( Rect oldRect in this.SubBounds )
				{
					result.SubBounds.Add( new Rect( oldRect ) );
				}

				return result;
			}
		};

		public class MagicPotValue
		{
			/// <summary>
			/// Length of the one piece, set when the key is first added and never summed.
			/// </summary>
			public double DistInMeters;
			/// <summary>
			/// Number of zone passes per category over this piece; GetMaxOilingString and the NOO
			/// filters read it.
			/// </summary>
			public Dictionary<string, int> OilCatDict = new Dictionary<string, int>();
			public string MostRecentOilingCat = "";
			public string MostRecentOilingCatStageIIIOnly = "";
			/// <summary>
			/// MinValue start means any parsed survey date replaces it.
			/// </summary>
			public DateTime MostRecentSurveyDate = DateTime.MinValue;
			public string MostRecentZoneName = "";
			public Dictionary<string, int> EsiTypeDict = new Dictionary<string, int>();
			public string MaxOilingCat = "";
			public string MaxOilingCatStageIIIOnly = "";
			public DateTime MaxSurveyDate = DateTime.MinValue;
			public string MaxZoneName = "";
		};

		public class MagicPotSegment
		{
			public string Key;
			/// <summary>
			/// These refer to the split point objects themselves, not copies.
			/// </summary>
			public Point Wp1;
			public Point Wp2;

			public MagicPotSegment( string key, Point wp1, Point wp2 )
			{
				Key = key;
				Wp1 = wp1;
				Wp2 = wp2;
			}
		}
	}
}
