/*
 * Models a rectangular hex map addressed by ordinal index (row × width + column, with odd columns
 * offset half a row in Y). Sparse tables hold terrain, elevation, hexside features and slopes, and
 * the grid answers neighbour, distance, range, nearest-hex, movement-cost, line-of-sight and
 * hit-odds queries over them. Load parses the XML that Save or SaveSubMap writes, then builds
 * lookup tables for hexside types, river sides and per-neighbour movement cost; GetHexside,
 * isRiverHexside and the cost table need a grid built that way. Neighbour, range and distance work
 * all go through HexWithRelativeCubeCoordinates, which returns -1 off the grid. Distance and range
 * results are memoised per instance under locks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Xml.Linq;
using UnityEngine;

namespace veltatia
{
    /// <summary>
    /// Holds the whole map state: the dimensions, four sparse tables keyed by hex index or Hexside,
    /// two memo tables and, after Load, three lookup tables. A hex index maps to a column and row
    /// as hex % width and hex / width, so indices run along a row first; with width 10, hex 23 is
    /// column 3, row 2. Valid indices run from 0 to width × height − 1.
    /// </summary>
    [Serializable]
    public class Hexgrid
    {
        /// <summary>
        /// Enum used for hex types, also used for terrain
        /// </summary>
        public enum HexType
        { 
            /// <summary>
            /// Invalyd comes first, so it has value 0 and is what an unassigned HexType field
            /// holds; CostHex and HitChanceBetweenHexes throw on it.
            /// </summary>
            Invalyd,
            /// <summary>
            /// Clear is what GetHexType reports for any index absent from the hexes table, which is
            /// why GetAllHexesOfType refuses to list it.
            /// </summary>
            Clear, 
            Woods, 
            /// <summary>
            /// Forest is costed and scored with the modifier named WoodedHillTerrainModifier, and
            /// it blocks line of sight just as Woods does.
            /// </summary>
            Forest, 
            Rough,
            Marsh,
            Town,
            /// <summary>
            /// BigRoundTop has its own movement and to-hit modifiers but is not among the types
            /// HexBlocksLOS treats as blocking.
            /// </summary>
            BigRoundTop
        }

        /// <summary>
        /// Enum to classify the type of a hex side 
        /// </summary>
        public enum HexsideType
        { 
            /// <summary>
            /// Invalyd has value 0, so an unassigned HexsideType holds it; CostHexsideMovement and
            /// HitChanceAcrossHexside throw on it.
            /// </summary>
            Invalyd,
            /// <summary>
            /// Normal is the value every neighbour key of hexsideTypeLUT starts with in Load, so
            /// any side the file does not list reads as Normal; it adds nothing to movement cost.
            /// </summary>
            Normal,
            Trail, 
            Road, 
            Stream,
            Creek,
            /// <summary>
            /// River sides are also collected in riverHexsideLUT during Load, and
            /// CostHexsideMovement returns -1 for them instead of a cost.
            /// </summary>
            River,
            CreekFord,
            StreamFord,
            RiverFord,
            Bridge,
            Breastworks,
            Obstacle,
            /// <summary>
            /// None has no case in CostHexsideMovement, so costing a None side reaches that
            /// switch's default branch and throws.
            /// </summary>
            None
        }

        /// <summary>
        /// Enum to indicate the relationship between the slope of a hexside
        /// </summary>
        public enum HexsideSlope
        { 
            /// <summary>
            /// Invalyd has value 0 and is what GetHexSlope returns when the slope table is null.
            /// </summary>
            Invalyd,
            /// <summary>
            /// Plain is the reading for any side absent from the slope table; it changes neither
            /// movement cost nor hit odds.
            /// </summary>
            Plain,
            Gradient,
            Slope,
            Escarpment,
            /// <summary>
            /// Valley adds the PositiveSlopeModifier movement cost whichever way the elevation
            /// changes, but leaves hit odds unchanged.
            /// </summary>
            Valley
        }

        /// <summary>
        /// Structure to indicate the Hexgrid location, though ordinal indices
        /// </summary>
        [Serializable]
        public class Location
        {
            /// <summary>
            /// The parameterless constructor is internal and yields column 0, row 0;
            /// HexLocationFromIndex and HexNearestToPosition use it with object initialisers.
            /// </summary>
            internal Location()
            {
                Col = 0;
                Row = 0;
            }

            public Location(int column, int row)
            {
                Col = column;
                Row = row;
            }

            /// <summary>
            /// Col and Row are public mutable fields. DistanceBetweenHexes and
            /// HexWithRelativeCubeCoordinates step a Location in place, and each receives a fresh
            /// instance from HexLocationFromIndex, so that stepping never touches a caller's
            /// object.
            /// </summary>
            public int Col;
            public int Row;

            /// <summary>
            /// Compares column and row by value but does not override Equals, so Equals, == and
            /// collection lookups on Location stay reference comparisons. Null and objects of any
            /// other runtime type, subclasses included, compare unequal.
            /// </summary>
            public bool IsEqual(object obj)
            {
                if (obj == null || obj.GetType() != this.GetType()) return false;

                Location thatLoc = (Location)obj;
                return (this.Col == thatLoc.Col && this.Row == thatLoc.Row);
            }

            public override string ToString()
            {
                // The row comes first: column 4, row 7 prints as 7 4.
                return Row + " " + Col;
            }
        }

        /// <summary>
        /// Structure to indicate the Hexgrid location, using a floating coordinate carthesian system
        /// </summary>
        [Serializable]
        public class Position
        {
            public Position()
            {
                X = 0.0f;
                Y = 0.0f;
            }

            /// <summary>
            /// X is the column and Y the row, plus 0.5 for odd columns, as HexPositionFromLocation
            /// fills them; HexNearestToPosition works in the same space, with hex centres a further
            /// 1/1.5 along X and 0.5 along Y.
            /// </summary>
            public float X;
            public float Y;

            public override string ToString()
            {
                return X + " " + Y;
            }
        }

        /// <summary>
        /// Class to denote the Hexside between two hexes (given by index
        /// </summary>
        [Serializable]
        public class Hexside
        {
            /// <summary>
            /// The order of the two indices is kept as given. In CostHexsideMovement and
            /// HitChanceAcrossHexside, Hex1 is the hex being left or firing and Hex2 the hex
            /// entered or fired on, while equality and hashing ignore the order.
            /// </summary>
            public Hexside(int hex1, int hex2)
            {
                this.hex1 = hex1;
                this.hex2 = hex2;
            }

            private int hex1;
            public int Hex1
            {
                get
                {
                    return hex1;
                }
            }

            private int hex2;
            public int Hex2
            {
                get
                {
                    return hex2;
                }
            }

            /// <summary>
            /// Two Hexsides are equal when they join the same two hexes in either order, so (3, 5)
            /// equals (5, 3). A null argument is dereferenced by GetType and throws
            /// NullReferenceException rather than returning false.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj.GetType() != this.GetType()) return false;

                Hexside that = obj as Hexside;
                if (this.hex1 == that.hex1 && this.hex2 == that.hex2) return true;
                if (this.hex1 == that.hex2 && this.hex2 == that.hex1) return true;
                return false;
            }

            /// <summary>
            /// Hashes the pair with the lower index first, so both orders agree with Equals: (5, 3)
            /// and (3, 5) both give 3 × 1000 + 5 = 3005.
            /// </summary>
            public override int GetHashCode()
            {
                int ordered1 = (hex1 < hex2) ? hex1 : hex2;
                int ordered2 = (ordered1 == hex1) ? hex2 : hex1;
                return ordered1 * 1000 + ordered2;
            }

            /// <summary>
            /// Also lists the lower index first, so (5, 3) prints as Hexside&lt;3-5&gt;.
            /// </summary>
            public override string ToString()
            {
                int ordered1 = (hex1 < hex2) ? hex1 : hex2;
                int ordered2 = (ordered1 == hex1) ? hex2 : hex1;
                return "Hexside<" + ordered1 + "-" + ordered2 + ">";
            }
        }

        /// <summary>
        /// Classlist to encompass a movement path between space
        /// </summary>
        [Serializable]
        public class Path : List<int>
        {
            /// <summary>
            /// A Path is a List&lt;int&gt; of hex indices in travel order; HexsidesFromPath turns
            /// each consecutive pair into a Hexside and IsValidPath checks each pair for adjacency.
            /// This constructor leaves the path empty, so StartingSpace and EndSpace throw until a
            /// hex is added.
            /// </summary>
            public Path()
            { 
                // constructor, no init needed
            }

            /// <summary>
            /// Starts the path at a single hex, which is then both StartingSpace and EndSpace.
            /// </summary>
            public Path(int startingHex) 
            {
                Add(startingHex);
            }

            /// <summary>
            /// The base constructor copies the list before this body runs, so the empty check
            /// happens after copying; a null list throws ArgumentNullException from List&lt;int&gt;
            /// itself.
            /// </summary>
            public Path(List<int> hexes)
                : base(hexes)
            {
                if (hexes.Count <= 0) throw new InvalidOperationException("Cannot instantiate an empty path, must at least contain starting hex");
            }

            public int StartingSpace
            { 
                get
                {
                    // Index 0 of the list; on an empty path the List indexer throws
                    // ArgumentOutOfRangeException.
                    return this[0];
                }
            
                set
                {
                }
            }

            public int EndSpace
            {
                get
                { 
                    // The last entry; with one entry it equals StartingSpace, and on an empty path
                    // the indexer throws.
                    return this[Count - 1];
                }
            }

            /// <summary>
            /// Push appends, so the path behaves like a stack whose top is EndSpace.
            /// </summary>
            public void Push(int next)
            {
                Add(next);
            }

            /// <summary>
            /// Removes and returns EndSpace: for [3, 4, 5] it returns 5 and leaves [3, 4].
            /// Emptiness is checked first, so popping an empty path throws
            /// InvalidOperationException rather than an indexer exception.
            /// </summary>
            public int Pop()
            {
                if (Count <= 0) throw new InvalidOperationException("Cannot pop from an empty path");

                int pop = this.EndSpace;
                this.RemoveAt(Count - 1);
                return pop;
            }

            /// <summary>
            /// Joins the entries with commas and no spaces, so [3, 4, 5] gives 3,4,5; an empty path
            /// gives an empty string.
            /// </summary>
            public override string ToString()
            {
                string str = string.Empty;

                foreach (int hex in this)
                {
                    if (str.Length > 0) str = str + "," + hex;
                    else str = str + hex;
                }

                return str;
            }
        }

        /// <summary>
        /// Builds a 1 × 1 grid with empty tables. Field initialisers run before this body, so the
        /// range memo already exists when it is cleared. hexsideTypeLUT, riverHexsideLUT and
        /// costHexLUT stay null and hexCostLUTReady stays false. As a result, GetHexside and
        /// isRiverHexside need a grid from Load, and CostHexsideMovement computes every cost
        /// directly.
        /// </summary>
        internal Hexgrid()
        {
            hexRangeMemoization.Clear();
            height = 1;
            width = 1;
            hexes = new SerializableDictionari<int, HexType>();
            hexsides = new SerializableDictionari<Hexside, HexsideType>();
            hexElevations = new SerializableDictionari<int, int>();
            hexSlopes = new SerializableDictionari<Hexside, HexsideSlope>();
            hexCostLUTReady = false;
        }
        /// <summary>
        /// Chains to the parameterless constructor for the empty tables, then sets the size; it
        /// builds none of the lookup tables that Load builds.
        /// </summary>
        internal Hexgrid(int width, int height) : this()
        {
            this.width = width;
            this.height = height;
        }

        #region Saving & Loading
        /// <summary>
        /// Writes the grid as XML in the layout Load reads: Height and Width, then one element per
        /// stored hex type, hexside, elevation and slope. Enum values are written by name and
        /// parsed back by name. No lookup table is written, since Load rebuilds them all from these
        /// four sections. Only stored entries appear, so defaults such as Clear terrain or
        /// elevation 0 stay implicit.
        /// </summary>
        internal void Save(string filename)
        {
            StringBuilder ss = new StringBuilder();

            ss.AppendLine("<?xml version=\"1.0\"?>");
            ss.AppendLine("<Hexgrid>");
            ss.AppendLine("\t<Height>" + height + "</Height>");
            ss.AppendLine("\t<Width>" + width + "</Width>");
            ss.AppendLine("\t<Hexes>");
            foreach (KeyValuePair<int, HexType> kvp in hexes)
            {
                ss.AppendLine("\t\t<Hex Space=\"" + kvp.Key + "\" Type=\"" + kvp.Value + "\" />");
            }
            ss.AppendLine("\t</Hexes>");
            ss.AppendLine("\t<Hexsides>");
            // Hexside indices are written in the order the key holds them: SetHexside stores the
            // lower index first, but entries that came from Load keep the order they had in the
            // file.
            foreach (KeyValuePair<Hexside, HexsideType> kvp in hexsides)
            {
                string fileString = "\t\t<Hexside First=\"" + kvp.Key.Hex1 + "\" Second=\"" + kvp.Key.Hex2 + "\" Type=\"" + kvp.Value + "\" />";
                ss.AppendLine(fileString);
            }
            ss.AppendLine("\t</Hexsides>");
            ss.AppendLine("\t<HexElevations>");
            // The elevation value goes in an attribute named Type, the same name Load reads it
            // from.
            foreach (KeyValuePair<int, int> kvp in hexElevations)
            {
                ss.AppendLine("\t\t<HexElevation Space=\"" + kvp.Key + "\" Type=\"" + kvp.Value + "\" />");
            }
            ss.AppendLine("\t</HexElevations>");

            ss.AppendLine("\t<HexSlopes>");
            foreach (KeyValuePair<Hexside, HexsideSlope> kvp in hexSlopes)
            {
                ss.AppendLine("\t\t<HexSlope First=\"" + kvp.Key.Hex1 + "\" Second=\"" + kvp.Key.Hex2 + "\" Type=\"" + kvp.Value + "\" />");
            }
            ss.AppendLine("\t</HexSlopes>");

            ss.AppendLine("</Hexgrid>");
            // The whole document is built in memory and handed to FileIO.Instance in one call.
            FileIO.Instance.WriteFile(filename, ss.ToString());
        }

        /// <summary>
        /// Writes the rectangle from topLeftHex to bottomRightHex, both corners included, as a
        /// standalone grid file plus a matching .cfg file. Every kept hex is renumbered into the
        /// smaller grid, so Load reads the result as an ordinary map. topLeftHex must not lie right
        /// of or below bottomRightHex; otherwise the computed width or height is zero or negative
        /// and HexIsInSubSet selects nothing.
        /// </summary>
        internal void SaveSubMap(string filename, int topLeftHex, int bottomRightHex)
        {
            StringBuilder ss = new StringBuilder();

            // These locals shadow the width and height fields. HexLocationFromIndex still uses the
            // full grid width, while the renumbering and the Height and Width elements below use
            // the sub-map size. On a 10-wide grid, corners 12 (column 2, row 1) and 35 (column 5,
            // row 3) give width 4 and height 3.
            int width = HexLocationFromIndex(bottomRightHex).Col - HexLocationFromIndex(topLeftHex).Col + 1;
            int height = HexLocationFromIndex(bottomRightHex).Row - HexLocationFromIndex(topLeftHex).Row + 1;
            Location topLeft = HexLocationFromIndex(topLeftHex);

            ss.AppendLine("<?xml version=\"1.0\"?>");
            ss.AppendLine("<Hexgrid>");
            ss.AppendLine("\t<Height>" + height + "</Height>");
            ss.AppendLine("\t<Width>" + width + "</Width>");
            ss.AppendLine("\t<Hexes>");
            List<int> hexesAdded = new List<int>();
            foreach (KeyValuePair<int, HexType> kvp in hexes)
            {
                if (HexIsInSubSet(kvp.Key, topLeftHex, bottomRightHex))
                {
                    Location loc = HexLocationFromIndex(kvp.Key);

                    int hexSpace = 0;
                    // Renumbers into the sub-map using the column and row relative to the top-left
                    // corner, with rows as long as the sub-map width. In the example above, hex 24
                    // (column 4, row 2) becomes 4 − 2 + (2 − 1) × 4 = 6.
                    hexSpace = loc.Col - topLeft.Col + (loc.Row - topLeft.Row) * width;
                    ss.AppendLine("\t\t<Hex Space=\"" + hexSpace + "\" Type=\"" + kvp.Value + "\" />");
                    hexesAdded.Add(kvp.Key);
                }
            }
            ss.AppendLine("\t</Hexes>");
            ss.AppendLine("\t<Hexsides>");
            foreach (KeyValuePair<Hexside, HexsideType> kvp in hexsides)
            {
                // A hexside is kept only when both of its hexes fall inside the rectangle, so
                // sides along the border that lead to outside hexes are dropped.
                if (HexIsInSubSet(kvp.Key.Hex1, topLeftHex, bottomRightHex) && HexIsInSubSet(kvp.Key.Hex2, topLeftHex, bottomRightHex))
                {
                    Location loc1 = HexLocationFromIndex(kvp.Key.Hex1);

                    int firstInt = 0;
                    firstInt = loc1.Col - topLeft.Col + (loc1.Row - topLeft.Row) * width;
                    Location loc2 = HexLocationFromIndex(kvp.Key.Hex2);

                    int secondInt = 0;
                    secondInt = loc2.Col - topLeft.Col + (loc2.Row - topLeft.Row) * width;
                    string fileString = "\t\t<Hexside First=\"" + firstInt + "\" Second=\"" + secondInt + "\" Type=\"" + kvp.Value + "\" />";
                    ss.AppendLine(fileString);
                }
            }
            ss.AppendLine("\t</Hexsides>");

            ss.AppendLine("\t<HexElevations>");
            foreach (KeyValuePair<int, int> kvp in hexElevations)
            {
                if (HexIsInSubSet(kvp.Key, topLeftHex, bottomRightHex))
                {
                    Location loc1 = HexLocationFromIndex(kvp.Key);

                    int hexSpace = 0;
                    hexSpace = loc1.Col - topLeft.Col + (loc1.Row - topLeft.Row) * width;
                    ss.AppendLine("\t\t<HexElevation Space=\"" + hexSpace + "\" Type=\"" + kvp.Value + "\" />");
                }
            }
            ss.AppendLine("\t</HexElevations>");

            ss.AppendLine("\t<HexSlopes>");
            foreach (KeyValuePair<Hexside, HexsideSlope> kvp in hexSlopes)
            {
                // Slopes follow the same rule as hexsides: both ends must lie inside the
                // rectangle, and both indices are renumbered.
                if (HexIsInSubSet(kvp.Key.Hex1, topLeftHex, bottomRightHex) && HexIsInSubSet(kvp.Key.Hex2, topLeftHex, bottomRightHex))
                {
                    Location loc1 = HexLocationFromIndex(kvp.Key.Hex1);

                    int firstInt = 0;
                    firstInt = loc1.Col - topLeft.Col + (loc1.Row - topLeft.Row) * width;
                    Location loc2 = HexLocationFromIndex(kvp.Key.Hex2);

                    int secondInt = 0;
                    secondInt = loc2.Col - topLeft.Col + (loc2.Row - topLeft.Row) * width;
                    ss.AppendLine("\t\t<HexSlope First=\"" + firstInt + "\" Second=\"" + secondInt + "\" Type=\"" + kvp.Value + "\" />");
                }
            }
            ss.AppendLine("\t</HexSlopes>");

            ss.AppendLine("</Hexgrid>");


            // write out the matching configuration files
            StringBuilder mapCfg = new StringBuilder();
            // GridSize repeats the sub-map dimensions; the remaining lines are fixed values
            // written verbatim whatever the map contains.
            mapCfg.AppendLine("GridSize = " + width + ", " + height);
            mapCfg.AppendLine("HexPixelSize = 67,58");
            mapCfg.AppendLine("PixelOffset = 0, 0");
            // Swaps the extension, so maps/area.xml gives maps/area.cfg. The filename must contain
            // a dot: otherwise LastIndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException before anything is written.
            string theFilename = filename.Substring(0, filename.LastIndexOf(".")) + ".cfg";
            mapCfg.AppendLine("ColorTolerance = 2");
            mapCfg.AppendLine("RoadHighlight = 255,65,64,66");
            mapCfg.AppendLine("TrailHighlight = 255,109,110,113");
            mapCfg.AppendLine("WoodHighlight = 255,201,242,201");
            mapCfg.AppendLine("MarshHighlight = 255,152,145,72");
            mapCfg.AppendLine("ForestHighlight = 255,38,115,45");
            mapCfg.AppendLine("TownHighlight = 255,132,131,131");
            mapCfg.AppendLine("RoughHighlight = 255,53,39,0");
            mapCfg.AppendLine("ElevatedHighlight = 255,212,213,214");
            mapCfg.AppendLine("CreekHighlight = 255,18,73,196");
            mapCfg.AppendLine("StreamHighlight = 255,16,189,198");
            mapCfg.AppendLine("EscarpmentHighlight = 255,216,72,0");
            mapCfg.AppendLine("RiverHighlight = 255,7,29,78");
            mapCfg.AppendLine("SlopeHighlight = 255,215,122,0");

            // The .cfg file is written first, then the map XML under the name passed in.
            FileIO.Instance.WriteFile(theFilename, mapCfg.ToString());

            // write out the actual data file.
            FileIO.Instance.WriteFile(filename, ss.ToString());
        }
        /// <summary>
        /// Tests whether hex lies in the column and row rectangle spanned by the two corners, edges
        /// included. All three indices pass through HexLocationFromIndex, so an index outside the
        /// grid throws ArgumentException rather than returning false.
        /// </summary>
        internal bool HexIsInSubSet(int hex, int topLeftHex, int bottomRightHex)
        {
            Location topLeft = HexLocationFromIndex(topLeftHex);
            Location bottomRight = HexLocationFromIndex(bottomRightHex);
            Location aHexLoc = HexLocationFromIndex(hex);

            if (aHexLoc.Col >= topLeft.Col && aHexLoc.Col <= bottomRight.Col &&
                aHexLoc.Row >= topLeft.Row && aHexLoc.Row <= bottomRight.Row)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Builds a grid from XML in the layout Save writes. The order of steps matters. Height and
        /// Width come first because HexNeighbor, which shapes both lookup tables, depends on them.
        /// The cost table is computed last, from the already loaded terrain, hexsides, elevations
        /// and slopes, and only after that is hexCostLUTReady set.
        /// </summary>
        public static Hexgrid Load(string filename)
        {
            Hexgrid loadedGrid = new Hexgrid();

            string loadString = FileIO.Instance.ReadFile(filename);

            XDocument doc = XDocument.Parse(loadString);
            
            // Extract the dimensions
            XElement dimRoot = doc.Root;
            loadedGrid.height = (int)Utilities.GetElementOrThrow(dimRoot, "Height");
            loadedGrid.width = (int)Utilities.GetElementOrThrow(dimRoot, "Width");
            // allocate the hexside lut
            loadedGrid.hexsideTypeLUT = new SerializableDictionari<int,HexsideType>[loadedGrid.height * loadedGrid.width];
            loadedGrid.riverHexsideLUT = new HashSet<Hexside>();

            // hexsideTypeLUT gets one slot per hex, each mapping every on-grid neighbour index to
            // Normal, so only neighbours are keys and unlisted sides read as Normal. Edge hexes
            // get fewer keys because HexNeighbor returns -1 off the grid; hex 0 of a grid at least
            // 2 × 2 has two keys, the hexes below it and to its right.
            for (int i = 0; i < loadedGrid.height * loadedGrid.width; i++)
            {
                loadedGrid.hexsideTypeLUT[i] = new SerializableDictionari<int, HexsideType>();
                // populate keys for all 6 neighbors of each hex
                for (int j = 0; j < 6; j++)
                {
                    int neighbor = loadedGrid.HexNeighbor(i, j);
                    if (neighbor == -1) continue;
                    loadedGrid.hexsideTypeLUT[i].Add(neighbor, HexsideType.Normal);
                }
            }

            // Extract the hex types
            foreach (XElement hex in doc.Root.Descendants("Hex"))
            {
                // Hex types come from the Space and Type attributes of each Hex element; Type is
                // matched to a HexType by name.
                int spaceNumber = (int)Utilities.GetAttributeOrThrow(hex, "Space");
                HexType type = Utilities.ConvertToEnum<HexType>((String)Utilities.GetAttributeOrThrow(hex, "Type"));
                loadedGrid.hexes.Add(spaceNumber, type);
            }

            // Extract the hexside types
            foreach (XElement hexside in doc.Root.Descendants("Hexside"))
            {
                int firstHex = (int)Utilities.GetAttributeOrThrow(hexside, "First");
                int secondHex = (int)Utilities.GetAttributeOrThrow(hexside, "Second");
                HexsideType type = Utilities.ConvertToEnum<HexsideType>((String)Utilities.GetAttributeOrThrow(hexside, "Type"));

                Hexside hs = new Hexside(firstHex, secondHex);
                loadedGrid.hexsides.Add(hs, type);

                // The LUT is written in both directions, so GetHexside gives the same type
                // whichever end is Hex1. firstHex and secondHex index the array directly, so each
                // must lie within the grid.
                loadedGrid.hexsideTypeLUT[firstHex][secondHex] = type;
                loadedGrid.hexsideTypeLUT[secondHex][firstHex] = type;

                // River sides also go into riverHexsideLUT. Because Hexside equality and hashing
                // ignore order, the reversed pair matches the same set entry, and isRiverHexside
                // finds the side in either order.
                if (type == HexsideType.River) 
                { 
                    loadedGrid.riverHexsideLUT.Add(hs);
                    loadedGrid.riverHexsideLUT.Add(new Hexside(secondHex, firstHex));
                }
            }

            // Extract the hex elevations
            foreach (XElement hex in doc.Root.Descendants("HexElevation"))
            {
                // Elevations are plain integers read from the Type attribute, matching what Save
                // writes.
                int spaceNumber = (int)Utilities.GetAttributeOrThrow(hex, "Space");
                int type = (int)Utilities.GetAttributeOrThrow(hex, "Type");
                loadedGrid.hexElevations.Add(spaceNumber, type);
            }

            // Extract the hexside slopes
            foreach (XElement hexslope in doc.Root.Descendants("HexSlope"))
            {
                // Slopes go only into hexSlopes, keyed in the order the file gives; they feed the
                // cost table built next.
                int firstHex = (int)Utilities.GetAttributeOrThrow(hexslope, "First");
                int secondHex = (int)Utilities.GetAttributeOrThrow(hexslope, "Second");
                HexsideSlope type = Utilities.ConvertToEnum<HexsideSlope>((String)Utilities.GetAttributeOrThrow(hexslope, "Type"));

                Hexside hs = new Hexside(firstHex, secondHex);
                loadedGrid.hexSlopes.Add(hs, type);
            }

            // time to load all cost processing
            loadedGrid.costHexLUT = new SerializableDictionari<int, float>[loadedGrid.height * loadedGrid.width];
            // Precomputes the cost of stepping from each hex into each on-grid neighbour. Each
            // Hexside(x, neighbor) is directed, with x as the hex being left, so costHexLUT[a][b]
            // and costHexLUT[b][a] can differ, for example across an Obstacle or a Slope between
            // different elevations.
            for (int x = 0; x < loadedGrid.height * loadedGrid.width; x++)
            {
                loadedGrid.costHexLUT[x] = new SerializableDictionari<int, float>();
                for (int i = 0; i < 6; i++)
                {
                    int neighbor = loadedGrid.HexNeighbor(x, i);
                    if (neighbor == -1) continue;

                    Hexside side = new Hexside(x, neighbor);
                    // hexCostLUTReady is still false here, so CostHexsideMovement computes from
                    // terrain, hexside, elevation and slope instead of reading the table being
                    // filled.
                    float cost = loadedGrid.CostHexsideMovement(side);
                    loadedGrid.costHexLUT[x].Add(neighbor, cost);
                }
            }
            // From now on, CostHexsideMovement and CostPath read only costHexLUT. Later
            // SetHexType, SetHexElevation or SetHexSlope calls on this grid therefore do not
            // change movement costs.
            loadedGrid.hexCostLUTReady = true;

            return loadedGrid;
        }
        #endregion
        #region Board Query and Modify
        /// <summary>
        /// Indices absent from the table read as Clear, even ones off the grid; a stored value,
        /// Invalyd included, is returned unchanged.
        /// </summary>
        public HexType GetHexType(int hex)
        {
            HexType type = HexType.Clear;
            if (hexes.TryGetValue(hex, out type) == false)
            { 
                // default to clear terrain (as no space is saved for this)
                type = HexType.Clear;
            }
            return type;
        }

        /// <summary>
        /// Uses the sentinel Invalyd for a null table, which callers can tell apart from an
        /// unsloped side's Plain; note that the slope switches in CostHexsideMovement and
        /// HitChanceAcrossHexside have no case for Invalyd and throw on it.
        /// </summary>
        public HexsideSlope GetHexSlope(Hexside side)
        {
            // Grabs the type of the hexside between two adjacent hexes
            HexsideSlope type = HexsideSlope.Plain;

            if (hexSlopes == null)
            { 
                return HexsideSlope.Invalyd;
            }

            if (hexSlopes.TryGetValue(side, out type) == false)
            {
                // default to plain terrain (as no space is saved for this)
                type = HexsideSlope.Plain;
            }
            return type;
        }

        /// <summary>
        /// Creates the slope table on first use if it is null, then stores or overwrites the slope
        /// under the side exactly as given, without reordering its indices.
        /// </summary>
        internal void SetHexSlope(Hexside side, HexsideSlope type)
        {
            if (hexSlopes == null)
            { 
                hexSlopes = new SerializableDictionari<Hexside, HexsideSlope>();
            }
            hexSlopes[side] = type;
        }

        /// <summary>
        /// GetHexType, HexBlocksLOS and the hit-odds code see the new type at once, but on a loaded
        /// grid movement costs come from costHexLUT and keep the values computed at load.
        /// </summary>
        internal void SetHexType(int hex, HexType type)
        {
            // do not worry about overlapping spaces, simply overwrite
            hexes[hex] = type;
        }

        /// <summary>
        /// Scans only stored entries, so Clear is refused: hexes that were never set are Clear but
        /// would be missing from the list. Any other type, Invalyd included, yields every stored
        /// hex of that type, possibly none.
        /// </summary>
        public List<int> GetAllHexesOfType(HexType type)
        {
            // add assertion for invalid type query
            if (type == HexType.Clear)
            {
                throw new ArgumentException("Cannot query list of default type");
            }

            List<int> returnList = new List<int>();
            foreach (KeyValuePair<int, HexType> kvp in hexes)
            {
                if (kvp.Value == type)
                {
                    returnList.Add(kvp.Key);
                }
            }
            return returnList;
        }

        /// <summary>
        /// Reads hexsideTypeLUT, which only Load builds, so this needs a loaded grid. Hex1 must be
        /// a grid index and Hex2 one of its on-grid neighbours, since those are the only keys Load
        /// creates. Load fills both directions, so (a, b) and (b, a) agree.
        /// </summary>
        public HexsideType GetHexside(Hexside hexside)
        {
            // find the two connecting hex indices and extract the type between.
            return hexsideTypeLUT[hexside.Hex1][hexside.Hex2];
        }
        /// <summary>
        /// Tests membership in the river set built by Load; sides later set to River through
        /// SetHexside are not added to it.
        /// </summary>
        public bool isRiverHexside(Hexside hs)
        {
            return riverHexsideLUT.Contains(hs);
        }

        /// <summary>
        /// Stores the side with the lower index first and adds or overwrites its type in hexsides,
        /// which Save writes and GetAllHexsidesOfType reads. hexsideTypeLUT, riverHexsideLUT and
        /// costHexLUT are left as they are, so GetHexside, isRiverHexside and movement cost see the
        /// new type only after the grid is saved and loaded again.
        /// </summary>
        internal void SetHexside(Hexside hexside, HexsideType type)
        {
            // The reordering builds a new Hexside, so the caller's object is untouched; (7, 2) is
            // stored as (2, 7).
            if (hexside.Hex2 < hexside.Hex1) hexside = new Hexside(hexside.Hex2, hexside.Hex1);

            if (hexsides.ContainsKey(hexside) == false)
            {
                hexsides.Add(hexside, type);
            }
            else
            {
                hexsides[hexside] = type;
            }

        }

        /// <summary>
        /// Refuses Plain and Invalyd, since unsloped sides are never stored and Invalyd only
        /// signals a missing table. The argument check runs before the null check, so a refused
        /// type throws even when there is no table.
        /// </summary>
        public List<Hexside> GetAllHexsidesWithSlope(HexsideSlope type)
        {
            // add assertion for invalid type query
            if (type == HexsideSlope.Plain || type == HexsideSlope.Invalyd)
            {
                throw new ArgumentException("Cannot query slopes of side plain or invalid");
            }

            // With no slope table the result is null rather than an empty list, so callers must
            // check for null.
            if (hexSlopes == null)
            {
                return null;
            }

            List<Hexside> returnList = new List<Hexside>();
            foreach (Hexside hexside in hexSlopes.Keys)
            {
                if (hexSlopes[hexside] == type)
                {
                    returnList.Add(hexside);
                }
            }
            return returnList;
        }

        /// <summary>
        /// Refuses Normal because unset sides are Normal without being stored. Reads the hexsides
        /// dictionary rather than the lookup table, so it includes sides set through SetHexside and
        /// returns each key with its indices in stored order.
        /// </summary>
        public List<Hexside> GetAllHexsidesOfType(HexsideType type)
        {
            // add assertion for invalid type query
            if (type == HexsideType.Normal)
            {
                throw new ArgumentException("Cannot query list of default type");
            }

            return hexsides.Where(hexside => hexside.Value == type).Select(hexside => hexside.Key).ToList();
        }

        /// <summary>
        /// Any stored integer, negative values included, is returned unchanged; off-grid indices
        /// simply read as 0.
        /// </summary>
        public int GetHexElevation(int hex)
        {
            int elevation = 0;
            if (hexElevations.TryGetValue(hex, out elevation) == false)
            {
                // default to zero elevation (as no space is saved for this)
                elevation = 0;
            }
            return elevation;
        }

        /// <summary>
        /// Cost and hit-odds code asserts, through Utilities.DebugAssert, that the elevations it
        /// compares differ by at most 2, so steeper steps between neighbours fall outside what that
        /// code expects.
        /// </summary>
        internal void SetHexElevation(int hex, int elevation)
        {
            // do not worry about overlapping spaces, simply overwrite
            hexElevations[hex] = elevation;
        }

        /// <summary>
        /// Refuses 0 for the same reason GetAllHexesOfType refuses Clear: hexes that were never set
        /// have elevation 0 but are absent from the table.
        /// </summary>
        public List<int> GetAllHexesWithElevation(int elevation)
        {
            // add assertion for invalid type query
            if (elevation == 0)
            {
                throw new ArgumentException("Cannot query list of default type");
            }

            List<int> returnList = new List<int>();
            foreach (KeyValuePair<int, int> kvp in hexElevations)
            {
                if (kvp.Value == elevation)
                {
                    returnList.Add(kvp.Key);
                }
            }
            return returnList;
        }
        #endregion

        /// <summary>
        /// Returns every on-grid hex within range steps of hex, hex itself included. Away from the
        /// grid edge, range 1 gives 7 hexes and range 2 gives 19, that is 3r(r + 1) + 1. Results
        /// for ranges above 0 are cached per hex and range.
        /// </summary>
        public HashSet<int> HexesWithinRange(int hex, int range)
        {
            // Locking on the memo table keeps concurrent callers from reading it while another
            // call fills it; validation and the early return for range 0 also run under the lock.
            lock (hexRangeMemoization)
            {
                HashSet<int> returnHexes = new HashSet<int>();

                // Both argument checks run before the cache is consulted, so an off-grid hex or a
                // negative range always throws ArgumentException.
                if (!IsValidHex(hex))
                {
                    throw new ArgumentException("Error2: hex index argument lies outside the bounds of the hexgrid, location is not valid: " + hex);
                }

                if (range < 0)
                {
                    throw new ArgumentException("Cannot query negative range");
                }

                // check that we have memoized before early return.
                if (hexRangeMemoization.ContainsKey(hex) && hexRangeMemoization[hex].ContainsKey(range))
                {
                    // The cached HashSet itself is returned, not a copy, so a caller that changes
                    // it changes what every later call for this hex and range returns.
                    returnHexes = hexRangeMemoization[hex][range];
                }
                else // calculate and memoizeify
                {

                    returnHexes.Add(hex);

                    // Range 0 returns a set holding only hex, at once and without caching it.
                    if (range == 0) return returnHexes;

                    // iterate only over the cube coordinates that lie within range
                    for (int x = -range; x <= range; x++)
                    {
                        // Walks all cube offsets with x + y + z = 0 and each of |x|, |y| and |z|
                        // at most range: for each x, y spans max(−range, −x − range) to min(range,
                        // −x + range). For range 1 and x = 1, y runs from −1 to 0, giving offsets
                        // (1, −1, 0) and (1, 0, −1).
                        for (int y = Math.Max(-range, -x - range); y <= Math.Min(range, -x + range); y++)
                        {
                            int z = -x - y;

                            int theHex = HexWithRelativeCubeCoordinates(hex, x, y, z);
                            // Offsets that land off the grid come back as -1 and are skipped; the
                            // zero offset re-adds hex, which the set ignores.
                            if (theHex >= 0) returnHexes.Add(theHex);
                        }
                    }

                    // push work done to dictionary for the future
                    if (hexRangeMemoization.ContainsKey(hex) == false)
                    {
                        hexRangeMemoization[hex] = new SerializableDictionari<int, HashSet<int>>();
                    }

                    hexRangeMemoization[hex][range] = returnHexes;
                }

                return returnHexes;           
            }

        }
        /// <summary>
        /// Returns the neighbour in direction 0 to 5, or -1 if it is off the grid. Traced through
        /// HexWithRelativeCubeCoordinates from an even column, the directions are 0 (col + 1, row −
        /// 1), 1 (row − 1), 2 (col − 1, row − 1), 3 (col − 1, row), 4 (row + 1) and 5 (col + 1,
        /// row). From an odd column, directions 0, 2, 3 and 5 land one row lower: (col + 1, row),
        /// (col − 1, row), (col − 1, row + 1) and (col + 1, row + 1).
        /// </summary>
        public int HexNeighbor(int hex, int neighborIndex)
        {
            //  Calculate the relative neighbor using cube coordinates:
            //
            //                  (-1, 0, 1) (0, 0, 0) (+1, 0, -1)
            //                  (-1, +1, 0) (0, +1, -1)

            int returnHex = -1;
            switch (neighborIndex)
            {
                case 0:
                    returnHex = HexWithRelativeCubeCoordinates(hex, 1, 0, -1);
                    break;
                case 1:
                    returnHex = HexWithRelativeCubeCoordinates(hex, 0, 1, -1);
                    break;
                case 2:
                    returnHex = HexWithRelativeCubeCoordinates(hex, -1, 1, 0);
                    break;
                case 3:
                    returnHex = HexWithRelativeCubeCoordinates(hex, -1, 0, 1);
                    break;
                case 4:
                    returnHex = HexWithRelativeCubeCoordinates(hex, 0, -1, 1);
                    break;
                case 5:
                    returnHex = HexWithRelativeCubeCoordinates(hex, 1, -1, 0);
                    break;
                default:
                    throw new ArgumentException("Neighbor index '" + neighborIndex + "' out of range (0-5)");
            }

            return returnHex;
        }

        /// <summary>
        /// Finds the direction that leads from hex to neighbor by trying all six. Both indices must
        /// be on the grid or it throws. Hexes that are not adjacent, including neighbor equal to
        /// hex, give -1. It inverts HexNeighbor: for every adjacent n, HexNeighbor(hex,
        /// HexNeighborIndex(hex, n)) is n.
        /// </summary>
        public int HexNeighborIndex(int hex, int neighbor)
        {
            // The caller is responsible for the needed assertions, quick exit if false
            if (!IsValidHex(hex) || !IsValidHex(neighbor))
            {
                throw new ArgumentException("Error3: hex index argument lies outside the bounds of the hexgrid, location is not valid");
            }

            int returnIndex = -1;
            for (int neighborIndex = 0; neighborIndex < 6; neighborIndex++)
            {
                if (HexNeighbor(hex, neighborIndex) == neighbor)
                {
                    returnIndex = neighborIndex;
                    break;
                }
            }

            // returns negative one if there is no valid neighbor index (i.e., hexes are not adjacent)
            return returnIndex;    
        }

        /// <summary>
        /// Counts steps from hex1 to hex2 by walking one hex at a time, moving diagonally while
        /// both column and row differ, then straight. Results are cached in this grid's own table,
        /// with the lower index as the key.
        /// </summary>
        public int DistanceBetweenHexes(int hex1, int hex2)
        {
            int delta = 0;

            // The lock guards the shared distance memo. Ordering the pair first means (a, b) and
            // (b, a) share a single cache entry.
            lock (hexDistanceMemoization)
            {
                // first order the hexes so that hex1 is always the lower spaced hex. For memoization purposes
                if (hex2 < hex1)
                {
                    int temp = hex1;
                    hex1 = hex2;
                    hex2 = temp;
                }

                // Cache hit: both levels of the nested table must already hold the ordered pair.
                if (hexDistanceMemoization.ContainsKey(hex1) && hexDistanceMemoization[hex1].ContainsKey(hex2))
                {
                    // did the work already, ohh!
                    delta = hexDistanceMemoization[hex1][hex2];
                }
                else // havn't done it yet, let's calc it then!
                {
                    // Both indices go through HexLocationFromIndex, so an off-grid index throws
                    // ArgumentException here; equal indices skip the loop and give 0.
                    Location loc1 = HexLocationFromIndex(hex1);
                    Location loc2 = HexLocationFromIndex(hex2);

                    // Each pass moves loc1 one hex toward loc2 and counts a step. With width 10,
                    // from hex 0 (column 0, row 0) to hex 22 (column 2, row 2): a diagonal step in
                    // direction 5 reaches (1, 0), a second one from that odd column reaches (2,
                    // 1), and a straight row step reaches (2, 2), so the distance is 3.
                    while (loc1.IsEqual(loc2) != true)
                    {
                        int xDir = (loc2.Col > loc1.Col) ? 1 : ((loc2.Col < loc1.Col) ? -1 : 0);
                        int yDir = (loc2.Row > loc1.Row) ? 1 : ((loc2.Row < loc1.Row) ? -1 : 0);

                        if (xDir != 0 && yDir != 0)
                        {
                            // Direction for a diagonal step: left and up is 2, left and down 3,
                            // right and up 0, right and down 5. Whether the row actually changes
                            // depends on the column's parity, as the table in HexNeighbor shows.
                            int newHexDir = xDir < 0 ? (yDir < 0 ? 2 : 3) : (yDir < 0 ? 0 : 5);
                            loc1 = HexLocationFromIndex(HexNeighbor(HexIndexFromLocation(loc1), newHexDir));
                        }
                        else if (xDir != 0)
                        {
                            // Same row, different column: a one-column move at a fixed row is
                            // always one of the two side neighbours, so it counts as a single
                            // step.
                            loc1.Col += xDir;
                        }
                        else
                        {
                            // Same column: one step straight up or down.
                            loc1.Row += yDir;
                        }
                        delta++;
                    }

                    // push work done to dictionary for the future
                    if (hexDistanceMemoization.ContainsKey(hex1) == false)
                    {
                        hexDistanceMemoization[hex1] = new SerializableDictionari<int, int>();
                    }

                    // sanity check
                    Utilities.DebugAssert(hexDistanceMemoization[hex1].ContainsKey(hex2) == false, "Attempting to memoize a hex distance twice");
                    // The result is stored under hex1, now the lower index, so later calls in
                    // either order find it.
                    hexDistanceMemoization[hex1][hex2] = delta;
                }
            }

            return delta;
        }

        /// <summary>
        /// Applies a cube offset to zeroHex and returns the resulting index, or -1 if it falls off
        /// the grid; zeroHex must be valid, or HexLocationFromIndex throws. The column moves by x.
        /// The row moves by z plus x halved toward negative infinity, plus one more when both the
        /// start column and x are odd. For example, offset (1, 0, −1) from column 4 moves up a row,
        /// while from column 5 it keeps the row.
        /// </summary>
        internal int HexWithRelativeCubeCoordinates(int zeroHex, int x, int y, int z)
        {
            Location target = HexLocationFromIndex(zeroHex);

            // The x offset is a simple nummeric diff. One valid cube pair is (x=px, y=0, z= -px)
            int xOffset = x;

            // The z offset is half of the numerical diff, adjust for parity
            int zOffset = z + ((x - (x & 1)) / 2);

            // if we're offsetting ujj an even col, and we are offsetting a non-even col hex, round up. Maintains direction co-symmetry
            if ( (target.Col & 1) != 0 && (x & 1) != 0 )
            {
                zOffset++;
            }

            // target is the fresh Location from HexLocationFromIndex, so shifting it in place
            // stays local to this call.
            target.Col = target.Col + xOffset;
            target.Row = target.Row + zOffset;

            // The bounds check is made on the location, before converting to an index, so an
            // offset past the left or right edge cannot wrap into a neighbouring row.
            if (IsValidLocation(target))
            {
                return HexIndexFromLocation(target);
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Converts an index into a column and row. A grid of width 0 or less throws
        /// InvalidOperationException before the range check, and indices outside 0 to MaxHexIndex
        /// throw ArgumentException.
        /// </summary>
        public Location HexLocationFromIndex(int hex)
        {
            if (width <= 0)
            {
                throw new InvalidOperationException("Error: hex location cannot be determined on a hexgrid of zero width");
            }

            if (!IsValidHex(hex))
            {
                throw new ArgumentException("Error4: hex index argument lies outside the bounds of the hexgrid, location is not valid: " + hex);
            }

            // With width 10, hex 37 gives column 7, row 3. Each call returns a new object, which
            // callers may mutate freely.
            return new Location() { Col = (hex % width), Row = (hex / width) };
        }

        /// <summary>
        /// Inverse of HexLocationFromIndex: row × width + column, so column 7, row 3 on a 10-wide
        /// grid gives 37. A location outside the grid throws ArgumentException instead of returning
        /// -1; LOSHelper wraps this for callers that want -1.
        /// </summary>
        public int HexIndexFromLocation(Location location)
        {
            if (!IsValidLocation(location))
            {
                throw new ArgumentException("Error0: hex location lies outside of hexgrid, location is not valid");
            }
            int hex = location.Row * width + location.Col;
            if (!IsValidHex(hex))
            {
                throw new ArgumentException("Error1: location argument lies outside the bounds of the hexgrid, index does not exist");
            }

            return hex;
        }

        /// <summary>
        /// Maps a location into the float space used by HexNearestToPosition: X is the column and Y
        /// is the row, plus 0.5 in odd columns. Column 3, row 2 gives (3, 2.5), and column 2, row 2
        /// gives (2, 2). Off-grid locations throw ArgumentException.
        /// </summary>
        public Position HexPositionFromLocation(Location location)
        {
            if (!IsValidLocation(location))
            {
                throw new ArgumentException("Error5: hex location lies outside of hexgrid, location is not valid");
            }
            
            // Apply proper offset for odd rows
            return new Position(){ X = location.Col, Y = location.Row + ((location.Col % 2 == 0) ? 0.0f : 0.5f)};
        }

        /// <summary>
        /// Finds the hex whose centre is nearest to a point in the float space of
        /// HexPositionFromLocation. It returns -1 when the point lies outside or no candidate is on
        /// the grid. It truncates the point to a column and row, gathers up to three candidate
        /// locations around it depending on column parity, and picks the nearest centre.
        /// </summary>
        public int HexNearestToPosition(Position position)
        {
            int hex = -1;

            // determine quickly whether we are within the bounds of the hexgrid, early exit if not
            if (position.X < 0.0f || position.Y < 0.0f)
            {
                return -1;
            }

            Location topLeft = new Location();
            // Casting truncates, and since X and Y are already non-negative this is the floor:
            // (2.3, 1.2) gives column 2, row 1.
            topLeft.Col = (int) position.X;
            topLeft.Row = (int) position.Y;
            
            if (topLeft.Col < 0 || topLeft.Col >= width)
            {
                return -1;
            }

            List<Location> candidates = new List<Location>();
            // since we're not overlapping with right and bottom edges, we don't have to worry about divergence there.

            // Even rows are the "normal" type, upper left aligned 
            if ((topLeft.Col % 2) == 0)  
            {
                // For an even column the point must fall within rows 0 to height − 1. The
                // candidates are this hex and, unless it is column 0, the previous column's hexes
                // at the same row and one row up.
                if (topLeft.Row < 0 || topLeft.Row >= height)
                {
                    return -1;
                }
                candidates.Add(topLeft);

                // Also must add upper left of upper right, as long as upper left is not in the first col
                if (topLeft.Col != 0)
                {
                    candidates.Add(new Location(topLeft.Col - 1, topLeft.Row)); // left
                    candidates.Add(new Location(topLeft.Col - 1, topLeft.Row -1 )); // upper
                }
                
            }
            else // odd col is the "inverted", lower left aligned
            {
                // since there is overlap between the even col and the odd col,  
                // we check that a result should be found here, before going on
                if (position.Y < 0.5f || position.Y > height + 0.5f)
                {
                    // Odd columns sit half a row further along Y, so Y must lie between 0.5 and
                    // height + 0.5 inclusive.
                    return -1;
                }

                // lower left
                if (topLeft.Row < height)
                {
                    // A row equal to height passes the check above but gets no same-row candidates
                    // here, leaving only the hex one row up.
                    candidates.Add(topLeft);
                    // lower right
                    candidates.Add(new Location(topLeft.Col - 1, topLeft.Row)); 
                }
                // upper right
                if (topLeft.Row != 0)
                {
                    candidates.Add(new Location(topLeft.Col, topLeft.Row - 1));
                }
            }

            // Offset from a hex's position to its centre along X, about 0.667; along Y the offset
            // is 0.5.
            float halfHexWidth = 1.0f / 1.5f;
            // Euclidean distance from the point to a candidate's centre. For point (2.3, 1.2),
            // candidate (2, 1) has centre (2.667, 1.5) at about 0.47, (1, 0) has centre (1.667,
            // 1.0) at about 0.66, and (1, 1) has centre (1.667, 2.0) at about 1.02, so column 2,
            // row 1 wins.
            Func<Location, float> calcDistToPos = (Location loc) => 
            {
                Position hexposition = HexPositionFromLocation(loc);
                hexposition.X = hexposition.X + halfHexWidth; // shift origin to hex center
                hexposition.Y = hexposition.Y + 0.5f; // shift origin to hex center
                return (float) Math.Sqrt(Math.Pow(position.X - hexposition.X, 2.0f) + Math.Pow(position.Y - hexposition.Y, 2.0f));
            };

            hex = -1;
            float mindist = float.MaxValue;
            // Off-grid candidates, such as row −1, are skipped. The strict less-than keeps the
            // earlier candidate on a tie.
            foreach (Location candidate in candidates)
            {
                if (!IsValidLocation(candidate))
                {
                    // do nothing
                }
                else
                {
                    float dist2hex = calcDistToPos(candidate);
                    if (dist2hex < mindist)
                    {
                        hex = HexIndexFromLocation(candidate);
                        mindist = dist2hex;
                    }
                }
                
            }
            return hex;
        }

        /// <summary>
        /// A path is valid when every consecutive pair is adjacent. For each pair it counts how
        /// many of the later hex's six neighbours equal the earlier hex, which is at most one when
        /// the earlier hex is on the grid, and compares the total with Count − 1. A single-hex path
        /// has no pairs and is valid. An empty path compares 0 with −1 and is invalid. [4, 4] is
        /// invalid, since a hex is not its own neighbour.
        /// </summary>
        public bool IsValidPath(Path p)
        {
            bool validPath = false;
            
            int adjacentCount = 0;

            // Each later hex goes through HexNeighbor, so an off-grid entry after the first throws
            // instead of making the path invalid.
            for (int i = 0; i < p.Count - 1; i++)
            {
                for (int j = 0; j <= 5; j++)
                {
                    if (p[i] == HexNeighbor(p[i + 1], j))
                    {
                        adjacentCount++;
                    }
                }
            }

            if (adjacentCount == p.Count-1)
            {
                validPath = true;
            }

            return validPath;
        }

        /// <summary>
        /// Valid indices run from 0 to MaxHexIndex, that is width × height − 1; on a 10 × 5 grid
        /// that is 0 to 49.
        /// </summary>
        public bool IsValidHex(int hex)
        {
            if (hex < 0 || hex > MaxHexIndex)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks column and row separately, so column 10 on a 10-wide grid is invalid even though
        /// row × width + column would still be an in-range index.
        /// </summary>
        public bool IsValidLocation(Location loc)
        {
            if (loc.Col < 0 || loc.Col >= width || loc.Row < 0 || loc.Row >= height)
            {
                return false;
            }

            return true;
        }

        #region Query Properties
        public int Height
        {
            get
            {
                return height;
            }
        }
        public int Width
        {
            get
            {
                return width;
            }
        }

        /// <summary>
        /// Recomputed from the current size on each read.
        /// </summary>
        public int NumHexes
        {
            get
            {
                return height * width;
            }
        }
        /// <summary>
        /// Returns −1 when the grid has no hexes, which makes every index invalid.
        /// </summary>
        public int MaxHexIndex
        {
            get
            {
                return (NumHexes - 1);
            }
        }
        #endregion


        /// <summary>
        /// Turns a path into its steps, one Hexside per consecutive pair with the earlier hex as
        /// Hex1, so [3, 4, 5] gives (3, 4) and (4, 5). Because oldSpace starts at -1, the first
        /// entry produces no side; paths with fewer than two entries give an empty list.
        /// </summary>
        internal List<Hexside> HexsidesFromPath(Path path)
        {
            List<Hexside> returnHexSides = new List<Hexside>();

            int oldSpace = -1;
            foreach (int space in path)
            {
                if (oldSpace >= 0)
                {
                    Hexside side = new Hexside(oldSpace, space);
                    returnHexSides.Add(side);
                }
                oldSpace = space;
            }

            return returnHexSides;
        }

        /// <summary>
        /// Sums the movement cost of each step in path order, and a one-hex path costs 0. On a
        /// loaded grid each step reads costHexLUT, whose keys are only neighbours, so every pair
        /// must be adjacent. The -1 returned for a River side is added like any other value.
        /// </summary>
        internal float CostPath(Path path)
        {
            float cost = 0.0f;
            List<Hexside> sides = HexsidesFromPath(path);
            foreach (Hexside side in sides)
            {
                cost += CostHexsideMovement(side);
            }
            return cost;
        }

        /// <summary>
        /// Tabulates, for target offsets of up to four columns and four rows, which hexes a sight
        /// line from hex1 to hex2 crosses. landedSpaces starts with hex1 and lists the hexes the
        /// line passes through. spineSpaces is filled only where the line runs along hexsides, and
        /// holds pairs of hexes flanking it, with -1 for an off-grid member. Offsets without a case
        /// throw ArgumentException, and the table differs for odd and even starting columns.
        /// </summary>
        internal void GetLandedAndSplineSpaces(int hex1, int hex2, out List<int> landedSpaces, out List<int> spineSpaces)
        {
            landedSpaces = new List<int>();
            spineSpaces = new List<int>();

            // Offsets are in columns and rows, hex2 minus hex1; an off-grid index throws through
            // HexLocationFromIndex before any case is tried.
            int xDist = HexLocationFromIndex(hex2).Col - HexLocationFromIndex(hex1).Col;
            int yDist = HexLocationFromIndex(hex2).Row - HexLocationFromIndex(hex1).Row;
            int firstHexCol = HexLocationFromIndex(hex1).Col; 
            int firstHexRow = HexLocationFromIndex(hex1).Row;
            landedSpaces.Add(hex1);
            // Odd starting column. Each case is keyed by (xDist, yDist). Landed hexes go through
            // HexIndexFromLocation, which throws for off-grid locations, while spine hexes go
            // through LOSHelper, which turns them into -1.
            if (firstHexCol % 2 == 1)
            {
                // Example: hex1 at column 3, row 6 and hex2 at column 4, row 2 give (1, −4), and
                // the line visits column 3 at rows 5 and 4, then column 4 at rows 3 and 2.
                if (xDist == 1 && yDist == -4)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 3)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 4)));
                }
                else if (xDist == 1 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 2)));
                }
                else if (xDist == 2 && yDist == -3)
                {
                    // A spine case adds its entries in pairs, here (column, row − 1) with (column
                    // + 1, row), and (column + 1, row − 2) with (column + 2, row − 2), and HasLOS
                    // reads them two at a time. Every spine case adds two or four entries. With
                    // two, landedSpaces is just hex1 and hex2; with four, it is hex1, one middle
                    // hex and hex2.
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow - 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow    )));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow - 2)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 2, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 3)));
                }
                else if (xDist == 3 && yDist == -3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow - 3)));
                }
                else if (xDist == 2 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow    )));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 2)));
                }
                else if (xDist == 1 && yDist == -3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 3)));
                }
                else if (xDist == -1 && yDist == -4)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 3)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 4)));
                }
                else if (xDist == -1 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 2)));
                }
                else if (xDist == -2 && yDist == -3)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow - 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow    )));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow - 2)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 2, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 3)));
                }
                else if (xDist == -3 && yDist == -3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow - 3)));
                }
                else if (xDist == -2 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow    )));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 2)));
                }
                else if (xDist == -1 && yDist == -3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 3)));
                }
                else if (xDist == 1 && yDist == 3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 3)));
                }
                else if (xDist == 1 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                }
                else if (xDist == 2 && yDist == 3)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow + 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow + 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow + 3)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 2, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 3)));
                }
                else if (xDist == 3 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow + 2)));
                }
                else if (xDist == 2 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 2)));
                }
                else if (xDist == 1 && yDist == 2)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow + 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 2)));
                }
                else if (xDist == 0)
                {
                    // Same column: one to four rows up or down lists every hex in between plus the
                    // target. A yDist of 0 or beyond ±4 matches no inner case and throws nothing,
                    // which leaves only hex1 in landedSpaces.
                    if (yDist == 1)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    }
                    else if (yDist == 2)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                    }
                    else if (yDist == 3)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 3)));
                    }
                    else if (yDist == 4)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 3)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 4)));
                    }
                    else if (yDist == -1)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    }
                    else if (yDist == -2)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                    }
                    else if (yDist == -3)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 3)));
                    }
                    else if (yDist == -4)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 3)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 4)));
                    }
                }
                else if (xDist == -1 && yDist == 3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 3)));
                }
                else if (xDist == -1 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                }
                else if (xDist == -2 && yDist == 3)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow + 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow + 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow + 3)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 2, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 3)));
                }
                else if (xDist == -3 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow + 2)));
                }
                else if (xDist == -2 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 2)));
                }
                else if (xDist == -1 && yDist == 2)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow + 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 2)));
                }
                else if (xDist == 1 && yDist == 4)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 3)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 4)));
                }
                else if (xDist == -1 && yDist == 4)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 3)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 4)));
                }
                else if (xDist == 1 && yDist == -1)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow - 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                }
                else if (xDist == 2 && yDist == -1)
                { 
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow -1)));
                }
                else if (xDist == 3 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow -1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow - 2)));
                }
                else if (xDist == 4 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 4, firstHexRow - 2)));
                }
                else if (xDist == 2 && yDist == 0)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow)));
                }
                else if (xDist == 4 && yDist == 0)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow + 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 3, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 3, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 4, firstHexRow)));
                }
                else if (xDist == 3 && yDist == 0)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow)));
                }
                else if (xDist == 4 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 4, firstHexRow - 1)));
                }
                else if (xDist == 4 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 4, firstHexRow + 1)));
                }
                else if (xDist == 3 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow - 1)));
                }
                else if (xDist == -1 && yDist == -1)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                }
                else if (xDist == -2 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 1)));
                }
                else if (xDist == -3 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow - 2)));
                }
                else if (xDist == -4 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 4, firstHexRow - 2)));
                }
                else if (xDist == -2 && yDist == 0)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                }
                else if (xDist == -4 && yDist == 0)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow + 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 3, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 3, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 4, firstHexRow)));
                }
                else if (xDist == -3 && yDist == 0)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow)));
                }
                else if (xDist == -4 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 4, firstHexRow - 1)));
                }
                else if (xDist == -4 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 4, firstHexRow + 1)));
                }
                else if (xDist == -3 && yDist == 0)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow)));
                }
                else if (xDist == -3 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow - 1)));
                }
                else if (xDist == 1 && yDist == 0)
                {
                    // Adjacent offsets such as this one get a single landed hex; HasLOS answers
                    // adjacent pairs before calling here.
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                }
                else if (xDist == 2 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 1)));
                }
                else if (xDist == 3 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow + 1)));
                }
                else if (xDist == 4 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 4, firstHexRow + 2)));
                }
                else if (xDist == 3 && yDist == 3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow + 3)));
                }
                else if (xDist == -1 && yDist == 0)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                }
                else if (xDist == -2 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 1)));
                }
                else if (xDist == -3 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow + 1)));
                }
                else if (xDist == -4 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 4, firstHexRow + 2)));
                }
                else if (xDist == -3 && yDist == 3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow + 3)));
                }
                else throw new ArgumentException("Neutral LOS calculation - hexes are too far apart, perhaps");
            }
            else if (firstHexCol % 2 == 0)
            {
                // Even starting column. The cases mirror the odd table with the row pattern
                // shifted, because even columns have no half-row offset. For example, (1, −1) is a
                // single diagonal step here, while in the odd table it is a spine case.
                if (xDist == 1 && yDist == -3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 3)));
                }
                else if (xDist == 1 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                }
                else if (xDist == 2 && yDist == -3)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow - 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow - 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow - 3)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 2, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 3)));
                }
                else if (xDist == 3 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow - 2)));
                }
                else if (xDist == 3 && yDist == -3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow - 3)));
                }
                else if (xDist == 2 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 2)));
                }
                else if (xDist == 1 && yDist == -2)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow - 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 2)));
                }
                else if (xDist == 1 && yDist == -4)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 3)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 4)));
                }
                else if (xDist == -1 && yDist == -3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 3)));
                }
                else if (xDist == -1 && yDist == -2)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow - 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 2)));
                }
                else if (xDist == -1 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                }
                else if (xDist == -2 && yDist == -3)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow - 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow - 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 2, firstHexRow - 2)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow - 3)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 3)));
                }
                else if (xDist == -3 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow - 2)));
                }
                else if (xDist == -2 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 2)));
                }
                else if (xDist == -3 && yDist == -3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow - 3)));
                }
                else if (xDist == -1 && yDist == -4)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 3)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 4)));
                }
                else if (xDist == 1 && yDist == 4)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 3)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 4)));
                }
                else if (xDist == 1 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 2)));
                }
                else if (xDist == 2 && yDist == 3)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow + 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow    )));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow + 2)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 2, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 3)));
                }
                else if (xDist == 3 && yDist == 3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow + 3)));
                }
                else if (xDist == 2 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow    )));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 2)));
                }
                else if (xDist == 1 && yDist == 3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 3)));
                }
                else if (xDist == 3 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow + 1)));
                }
                else if (xDist == 4 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 4, firstHexRow + 1)));
                }
                else if (xDist == -1 && yDist == 1)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                } 
                else if (xDist == 0)
                {
                    if (yDist == 1)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    }
                    else if (yDist == 2)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                    }
                    else if (yDist == 3)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 3)));
                    }
                    else if (yDist == 4)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 3)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 4)));
                    }
                    else if (yDist == -1)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                    }
                    else if (yDist == -2)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                    }
                    else if (yDist == -3)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 3)));
                    }
                    else if (yDist == -4)
                    {
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 1)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 2)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 3)));
                        landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow - 4)));
                    }
                }
                else if (xDist == -1 && yDist == 4)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 3)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 4)));
                }
                else if (xDist == -1 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 2)));
                }
                else if (xDist == -2 && yDist == 3)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow + 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow    )));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 2, firstHexRow + 2)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 3)));
                }
                else if (xDist == -3 && yDist == 3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow + 3)));
                }
                else if (xDist == -2 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow    )));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 2)));
                }
                else if (xDist == -1 && yDist == 3)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 3)));
                }
                else if (xDist == -4 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 4, firstHexRow + 1)));
                }
                else if (xDist == 1 && yDist == 0)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                }
                else if (xDist == 2 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 1)));
                }
                else if (xDist == 3 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow    )));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow - 1)));
                }
                else if (xDist == 4 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 4, firstHexRow - 2)));
                }
                else if (xDist == -3 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow + 2)));
                }
                else if (xDist == 2 && yDist == 0)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow)));
                }
                else if (xDist == 4 && yDist == 0)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow - 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 3, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 3, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 4, firstHexRow)));
                }
                else if (xDist == 3 && yDist == 0)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow)));
                }
                else if (xDist == 4 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 4, firstHexRow - 1)));
                }
                else if (xDist == -1 && yDist == 0)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                }
                else if (xDist == -2 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 1)));
                }
                else if (xDist == -3 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow - 1)));
                }
                else if (xDist == -4 && yDist == -2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow - 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 4, firstHexRow - 2)));
                }
                else if (xDist == -2 && yDist == 0)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                }
                else if (xDist == -4 && yDist == 0)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 1, firstHexRow - 1)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 3, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol - 3, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 4, firstHexRow)));
                }
                else if (xDist == -3 && yDist == 0)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow)));
                }
                else if (xDist == -4 && yDist == -1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow - 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 4, firstHexRow - 1)));
                }
                else if (xDist == 1 && yDist == 1)
                {
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol + 1, firstHexRow)));
                    spineSpaces.Add(LOSHelper(new Location(firstHexCol, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                }
                else if (xDist == 2 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 1)));
                }
                else if (xDist == 3 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 2)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow + 2)));
                }
                else if (xDist == 4 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 3, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol + 4, firstHexRow + 2)));
                }
                else if (xDist == -1 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow + 1)));
                }
                else if (xDist == -2 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 1)));
                }
                else if (xDist == -4 && yDist == 2)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 4, firstHexRow + 2)));
                }
                else if (xDist == -3 && yDist == 1)
                {
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 1, firstHexRow)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 2, firstHexRow + 1)));
                    landedSpaces.Add(HexIndexFromLocation(new Location(firstHexCol - 3, firstHexRow + 1)));
                }
                else throw new ArgumentException("Neutral LOS calculation - hexes are too far apart, perhaps");
            }
        }

        /// <summary>
        /// Completely self-contained and atomic LOS function
        /// </summary>
        internal bool HasLOS(int hex1, int hex2)
        {
            // Equal hexes see each other without consulting the table.
            if (hex1 == hex2)
            {
                return true;
            }
            // Adjacent hexes always see each other, which also keeps adjacent pairs away from
            // GetLandedAndSplineSpaces; the distance call throws for off-grid indices.
            if (DistanceBetweenHexes(hex1, hex2) == 1)
            {
                return true;
            }


            List<int> spineSpaces, landedSpaces;
            // Offsets outside the table throw ArgumentException inside this call, and that
            // exception propagates out of HasLOS.
            GetLandedAndSplineSpaces(hex1, hex2, out landedSpaces, out spineSpaces);

            // Without spine pairs, the landed hexes must chain as adjacent steps; a tabulated list
            // that does not chain means no line of sight. landedSpaces always holds hex1, so the
            // Path constructor's empty check cannot fire here.
            if (spineSpaces.Count == 0)
            {
                Path thePath = new Path(landedSpaces);
                if (IsValidPath(thePath) == false)
                {
                    return false;
                }
            }

            if (spineSpaces.Count > 0)
            {
                // Each spine pair flanks a stretch where the line runs along a hexside. That
                // stretch blocks only when both flanking hexes are blocking terrain; if one of
                // them is off the grid (-1), the other decides alone. Elevation plays no part at
                // this step.
                for (int i = 0; i < spineSpaces.Count; i+=2)
                {
                    int maybeBlocking1 = spineSpaces[i];
                    int maybeBlocking2 = spineSpaces[i+1];

                    if (maybeBlocking1 == -1)
                    {
                        if (HexBlocksLOS(maybeBlocking2))
                        {
                            return false;
                        }
                    }
                    else if (maybeBlocking2 == -1)
                    {
                        if (HexBlocksLOS(maybeBlocking1))
                        {
                            return false;
                        }
                    }
                    else if (HexBlocksLOS(maybeBlocking1) && HexBlocksLOS(maybeBlocking2))
                    { 
                        return false;
                    }
                }
            }

            // Do blocking-hex check
            foreach (int maybeBlocking in landedSpaces)
            {
                // The end hexes never block. A blocking middle hex stops the line only if it
                // stands at least as high as hex1: with hex1 at elevation 1, woods at 0 are seen
                // over, but woods at 1 or 2 block. The elevation of hex2 is not consulted here.
                if (maybeBlocking == hex1 || maybeBlocking == hex2) continue;
                if (HexBlocksLOS(maybeBlocking))
                {
                    int higherElev = GetHexElevation(maybeBlocking);
                    int lowerElev = GetHexElevation(hex1);

                    if (higherElev >= lowerElev)
                    {
                        return false;
                    }
                }
            }

            // Do LOS normals check


            List<int> pathToUse = new List<int>();
            // The no-spine elevation profile below reads the landed hexes in list order. In the
            // spine case, this list is consulted only to take the middle hex.
            pathToUse.AddRange(landedSpaces);


            // State for the profile passes: prevHexElev starts at hex1's elevation, netDir counts
            // rises minus falls, and elevChanges holds, for each change, the index of the hex just
            // before it. Only one of the two passes runs, since one requires no spine pairs and
            // the other requires some, so each starts from this state.
            int initialElev = GetHexElevation(hex1);
            int prevHexElev = initialElev;
            List<int> elevChanges = new List<int>();
            int netDir = 0;
            if (spineSpaces.Count == 0)
            {
                // Index 0 is hex1, so the first comparison never records a change. For [A at 0, B
                // at 1, C at 0], the rise at B records index 0 and the fall at C records index 1,
                // leaving netDir at 0.
                for (int i = 0; i < pathToUse.Count; i++)
                {
                    int currHexElev = GetHexElevation(pathToUse[i]);
                    if (currHexElev < prevHexElev)
                    {
                        netDir--;
                        elevChanges.Add(i - 1);
                    }
                    else if (currHexElev > prevHexElev)
                    {
                        netDir++;
                        elevChanges.Add(i - 1);
                    }
                    prevHexElev = currHexElev;
                }

                if (elevChanges.Count > 0)
                {
                    // Every recorded index is tested against the final netDir, not the running
                    // value, and the first matching rule denies sight. Continuing the example,
                    // index 1 with netDir 0 points at B at elevation 1, which is above hex1's 0,
                    // so a bump between two equal ends blocks.
                    foreach (int idx in elevChanges)
                    {
                        if (netDir == 0 && GetHexElevation(pathToUse[idx]) > initialElev)
                        {
                            return false;
                        }
                        else if (idx >= 2 && netDir < 0 && pathToUse.Count > 3)
                        {
                            return false;
                        }
                        else if (idx > 2 && netDir > 0 && pathToUse.Count <= 3)
                        {
                            return false;
                        }
                        else if (idx == 2 && netDir > 0 && pathToUse.Count < 4)
                        {
                            return false;
                        }
                        else if (idx == 2 && netDir < 0 && pathToUse.Count == 3)
                        {
                            return false;
                        }
                        else if (idx == 3 && netDir < 0 && pathToUse.Count == 4)
                        {
                            return false;
                        }
                        else if (idx == 1 && netDir > 0 && pathToUse.Count > 4)
                        {
                            return false;
                        }
                        else if (idx == 0 && netDir > 0 && pathToUse.Count > 2)
                        {
                            // Example: [A at 0, B at 1, C at 1] records only index 0 with netDir
                            // 1, and three entries exceed 2, so a rise right after hex1 blocks. [A
                            // at 1, B at 0, C at 0] records index 0 with netDir −1, matches no
                            // rule and passes.
                            return false;
                        }
                    }
                }
            }

            // Spine case: the profile is built on a reduced line made of hex1, one hex chosen from
            // each spine pair, the middle landed hex when there are two pairs, and hex2, giving
            // three or five entries.
            if (spineSpaces.Count > 0)
            {
                List<int> reducedLOS = new List<int>();
                reducedLOS.Add(hex1);
                // From a pair, an off-grid member yields the other one. Otherwise the lower hex is
                // taken, or the first on a tie, so a pair at elevations 2 and 1 contributes the
                // hex at 1.
                if (spineSpaces[0] == -1)
                {
                    reducedLOS.Add(spineSpaces[1]);
                }
                else if (spineSpaces[1] == -1)
                {
                    reducedLOS.Add(spineSpaces[0]);
                }
                else if (GetHexElevation(spineSpaces[0]) == GetHexElevation(spineSpaces[1]))
                {
                    reducedLOS.Add(spineSpaces[0]);
                }
                else if (GetHexElevation(spineSpaces[0]) < GetHexElevation(spineSpaces[1]))
                {
                    reducedLOS.Add(spineSpaces[0]);
                }
                else if (GetHexElevation(spineSpaces[0]) > GetHexElevation(spineSpaces[1]))
                {
                    reducedLOS.Add(spineSpaces[1]);
                }
                // With two pairs, pathToUse[1] is the middle landed hex, so the line reads hex1,
                // pick, middle, pick, hex2.
                if (spineSpaces.Count > 2)
                {
                    reducedLOS.Add(pathToUse[1]);
                    if (spineSpaces[2] == -1)
                    {
                        reducedLOS.Add(spineSpaces[3]);
                    }
                    else if (spineSpaces[3] == -1)
                    {
                        reducedLOS.Add(spineSpaces[2]);
                    }
                    else if (GetHexElevation(spineSpaces[2]) == GetHexElevation(spineSpaces[3]))
                    {
                        reducedLOS.Add(spineSpaces[2]);
                    }
                    else if (GetHexElevation(spineSpaces[2]) < GetHexElevation(spineSpaces[3]))
                    {
                        reducedLOS.Add(spineSpaces[2]);
                    }
                    else if (GetHexElevation(spineSpaces[2]) > GetHexElevation(spineSpaces[3]))
                    {
                        reducedLOS.Add(spineSpaces[3]);
                    }
                }
                reducedLOS.Add(hex2);

                // Same profile walk as the no-spine pass, now over reducedLOS. prevHexElev is
                // still hex1's elevation and elevChanges is still empty, because the first pass
                // did not run.
                for (int i = 0; i < reducedLOS.Count; i++)
                {
                    int currHexElev = GetHexElevation(reducedLOS[i]);
                    if (currHexElev < prevHexElev)
                    {
                        netDir--;
                        elevChanges.Add(i - 1);
                    }
                    else if (currHexElev > prevHexElev)
                    {
                        netDir++;
                        elevChanges.Add(i - 1);
                    }
                    prevHexElev = currHexElev;
                }

                if (elevChanges.Count > 0)
                {
                    foreach (int idx in elevChanges)
                    {
                        if (netDir == 0 && GetHexElevation(reducedLOS[idx]) > initialElev)
                        {
                            return false;
                        }
                        else if (idx >= 2 && netDir < 0 && reducedLOS.Count > 3)
                        {
                            return false;
                        }
                        else if (idx > 2 && netDir > 0 && reducedLOS.Count <= 3)
                        {
                            return false;
                        }
                        else if (idx == 2 && netDir > 0 && reducedLOS.Count < 4)
                        {
                            return false;
                        }
                        else if (idx == 2 && netDir < 0 && reducedLOS.Count == 3)
                        {
                            return false;
                        }
                        else if (idx == 3 && netDir < 0 && reducedLOS.Count == 4)
                        {
                            return false;
                        }
                        else if (idx == 1 && netDir < 0 && reducedLOS.Count == 3)
                        {
                            // The no-spine chain has no rule for index 1 with a net fall on a
                            // three-entry line. For hex1 at 1, pick at 1 and hex2 at 0, the single
                            // fall records index 1, and sight is denied here.
                            return false;
                        }
                        else if (idx == 1 && netDir > 0 && reducedLOS.Count > 4)
                        {
                            return false;
                        }
                        else if (idx == 0 && netDir > 0 && reducedLOS.Count > 2)
                        {
                            return false;
                        }
                    }
                }
            }
            // Reaching this point means no blocking pair, no blocking landed hex and no profile
            // rule denied sight.
            return true;
        }

        /// <summary>
        /// Converts a location to an index without throwing: off-grid locations give -1, which
        /// HasLOS treats as a missing flanking hex.
        /// </summary>
        private int LOSHelper(Location loc)
        {
            if (IsValidLocation(loc))
            {
                return HexIndexFromLocation(loc);
            }
            return -1;
        }
        /// <summary>
        /// Forest, Woods, Marsh and Town block. Clear, Rough, BigRoundTop and Invalyd do not, and
        /// neither do unstored hexes, which read as Clear. The callers account for elevation.
        /// </summary>
        internal bool HexBlocksLOS(int hex)
        {
            if (GetHexType(hex) == HexType.Forest ||
                GetHexType(hex) == HexType.Woods ||
                GetHexType(hex) == HexType.Marsh ||
                GetHexType(hex) == HexType.Town)
            {
                return true;
            }
            // if not we're clear!
            return false;
        }

        /// <summary>
        /// Base cost of entering a hex: the MovementCost of the terrain modifier that
        /// Rules.Instance holds under the name matching its type. Invalyd throws, and so would any
        /// value outside the enum.
        /// </summary>
        internal float CostHex(int aHex)
        {
            float returnCost = -1.0f;

            HexType hexType = GetHexType(aHex);
            Rules rules = Rules.Instance;

            switch (hexType)
            { 
                case HexType.Clear:
                    returnCost = rules.GetTerrainModifier("ClearTerrainModifier").MovementCost;
                    break;
                case HexType.Town:
                    returnCost = rules.GetTerrainModifier("TownTerrainModifier").MovementCost;
                    break;
                case HexType.Woods:
                    returnCost = rules.GetTerrainModifier("WoodedTerrainModifier").MovementCost;
                    break;
                case HexType.Forest:
                    returnCost = rules.GetTerrainModifier("WoodedHillTerrainModifier").MovementCost;
                    break;
                case HexType.Rough:
                    returnCost = rules.GetTerrainModifier("RoughTerrainModifier").MovementCost;
                    break;
                case HexType.Marsh:
                    returnCost = rules.GetTerrainModifier("MarshTerrainModifier").MovementCost;
                    break;
                case HexType.BigRoundTop:
                    returnCost = rules.GetTerrainModifier("BigRoundTopModifier").MovementCost;
                    break;
                case HexType.Invalyd:
                    throw new ArgumentException("Cannot cost an invalid hex type");
                default:
                    throw new ArgumentException("HexType movement cost not implemented");
            }

            return returnCost;
        }

        /// <summary>
        /// Cost of crossing from Hex1 into Hex2, so direction matters. On a loaded grid the answer
        /// comes from costHexLUT. Otherwise it is the entered hex's terrain cost adjusted by the
        /// side's feature, its slope and the elevation change. For example, uphill into Woods
        /// across a Creek side with a Slope costs WoodedTerrainModifier + CreekModifier +
        /// PositiveSlopeModifier.
        /// </summary>
        internal float CostHexsideMovement(Hexside hexside)
        {
            if (hexCostLUTReady)
            {
                // A side whose two ends are the same hex is logged with the current stack trace
                // through Unity's Debug.Log. Load never creates that key, because HexNeighbor
                // never returns the hex itself.
                if (hexside.Hex1 == hexside.Hex2)
                {
                    Debug.Log("Kik: " + hexside.Hex1 + " " + hexside.Hex2 + Environment.StackTrace);
                }
                // Hex1 indexes the array, so it must be a grid index, and Hex2 must be one of its
                // on-grid neighbours, which are the keys Load stored.
                return costHexLUT[hexside.Hex1][hexside.Hex2];
            }

            // cost for this move depends first on the hex we're moving into.
            float cost = CostHex(hexside.Hex2);

            Rules rules = Rules.Instance;

            // Positive when Hex2 is higher, that is, moving uphill; the Obstacle, Escarpment and
            // Slope cases read it.
            int elevationChange = GetHexElevation(hexside.Hex2) - GetHexElevation(hexside.Hex1);
            Utilities.DebugAssert(elevationChange >= -2 && elevationChange <= 2, "Elevation change is outside possible range");

            // Grabs the type of the hexside between two adjacent hexes
            HexsideType hexsideType = GetHexside(hexside);

            switch (hexsideType)
            { 
                case HexsideType.Trail:
                     // Trail and Road return at once with their modifier alone, so the terrain
                     // cost above and every slope adjustment below are dropped.
                     return rules.GetTerrainModifier("MinorRoadModifier").MovementCost;
                case HexsideType.Road:
                     return rules.GetTerrainModifier("RoadModifier").MovementCost;
                case HexsideType.Stream:
                     cost += rules.GetTerrainModifier("StreamModifier").MovementCost;
                    break;
                case HexsideType.Creek:
                     cost += rules.GetTerrainModifier("CreekModifier").MovementCost;
                    break;
                // A River side ends the calculation with −1 before any slope cost is considered.
                case HexsideType.River:
                     return -1.0f; // must use bridge or ford!
                case HexsideType.Breastworks: // do nothing
                    cost += 0.0f;
                    break;
                case HexsideType.Bridge:
                     cost += rules.GetTerrainModifier("BridgeModifier").MovementCost;
                    break;
                case HexsideType.Normal: // do nothing
                    cost += 0;
                    break;
                case HexsideType.Obstacle:
                    // Obstacle adds the positive modifier going uphill, the negative one going
                    // downhill, and nothing between hexes of equal elevation.
                    if (elevationChange > 0)
                    {
                         cost += rules.GetTerrainModifier("PositiveObstacleModifier").MovementCost;
                    }
                    else if (elevationChange < 0)
                    {
                        cost += rules.GetTerrainModifier("NegativeObstacleModifier").MovementCost;
                    }
                    break;
                case HexsideType.CreekFord:
                    cost += rules.GetTerrainModifier("CreekFordModifier").MovementCost;
                    break;
                case HexsideType.StreamFord:
                    // StreamFord is charged with the CreekFordModifier value, the same as
                    // CreekFord.
                    cost += rules.GetTerrainModifier("CreekFordModifier").MovementCost;
                    break;
                case HexsideType.RiverFord:
                    cost += rules.GetTerrainModifier("RiverFordModifier").MovementCost;
                    break;
                case HexsideType.Invalyd:
                    throw new ArgumentException("Cannot cost an invalid hexside");
                default:
                    // None, and any value outside the enum, lands here and throws.
                    throw new ArgumentException("HexsideType movement cost not implemented for hextype " + hexsideType);
            }

            // Grabs the slope of the hexside between two adjacent hexes
            HexsideSlope hexslopeType = GetHexSlope(hexside);

            // Only sides that were not returned early reach the slope step.
            switch (hexslopeType)
            {
                case HexsideSlope.Escarpment:
                    if (elevationChange > 0)
                    {
                        cost += rules.GetTerrainModifier("PositiveEscarpmentModifier").MovementCost;
                    }
                    else if (elevationChange < 0)
                    {
                        cost += rules.GetTerrainModifier("NegativeEscarpmentModifier").MovementCost;
                    }
                    break;
                case HexsideSlope.Slope:
                    if (elevationChange > 0)
                    {
                        cost += rules.GetTerrainModifier("PositiveSlopeModifier").MovementCost;
                    }
                    else if (elevationChange < 0)
                    {
                        cost += rules.GetTerrainModifier("NegativeSlopeModifier").MovementCost;
                    }
                    break;
                case HexsideSlope.Gradient: // do nothing
                    cost += 0;
                    break;
                case HexsideSlope.Plain: // do nothing
                    cost += 0;
                    break;
                // Valley adds PositiveSlopeModifier in either direction, even between hexes of
                // equal elevation.
                case HexsideSlope.Valley:
                    cost += rules.GetTerrainModifier("PositiveSlopeModifier").MovementCost;
                    break;
                default:
                    // Invalyd, which GetHexSlope returns when the slope table is null, has no case
                    // and throws here.
                    throw new ArgumentException("HexsideType movement cost not implemented for hexslope " + hexslopeType);
            }

            return cost;
        }

        /// <summary>
        /// Starts from the CombatToHit of the target hex's terrain modifier, subtracts 1 when
        /// firing from Town, Rough or Marsh, and then applies AttackFromHigherElevationModifier or
        /// AttackFromLowerElevationModifier when the firing hex is higher or lower. For example,
        /// firing from Rough at elevation 1 into Woods at 0 gives WoodedTerrainModifier's
        /// CombatToHit − 1 + AttackFromHigherElevationModifier.
        /// </summary>
        internal int HitChanceBetweenHexes(int aFiringHex, int aTargetHex)
        {
            int odds = -1;
            Rules rules = Rules.Instance;

            // base modifier off terrain being fired into
            HexType hexType = GetHexType(aTargetHex);

            switch (hexType)
            { 
                case HexType.Clear:
                    odds = rules.GetTerrainModifier("ClearTerrainModifier").CombatToHit;
                    break;
                case HexType.Woods:
                    odds = rules.GetTerrainModifier("WoodedTerrainModifier").CombatToHit;
                    break;
                case HexType.Forest:
                    odds = rules.GetTerrainModifier("WoodedHillTerrainModifier").CombatToHit;
                    break;
                case HexType.Rough:
                    odds = rules.GetTerrainModifier("RoughTerrainModifier").CombatToHit;
                    break;
                case HexType.Marsh:
                    odds = rules.GetTerrainModifier("MarshTerrainModifier").CombatToHit;
                    break;
                case HexType.Town:
                    odds = rules.GetTerrainModifier("TownTerrainModifier").CombatToHit;
                    break;
                case HexType.BigRoundTop:
                    odds = rules.GetTerrainModifier("BigRoundTopModifier").CombatToHit;
                    break;
                case HexType.Invalyd:
                    throw new ArgumentException("Cannot get odds for an invalid hexside");
                default:
                    throw new ArgumentException("HexType hit chance not implemented");
            }

            // firing out of town, rough or marsh terrain lowers the odds
            HexType firingHexType = GetHexType(aFiringHex);
            // Firing from Clear, Woods, Forest or BigRoundTop leaves the odds unchanged.
            switch (firingHexType)
            {
                case HexType.Town:
                case HexType.Rough:
                case HexType.Marsh:
                    odds -= 1;
                    break;
                default:
                    break;
            }

            // Firing minus target, so a positive value means shooting downhill; equal elevations
            // apply neither modifier.
            int elevationChange = GetHexElevation(aFiringHex) - GetHexElevation(aTargetHex);
            Utilities.DebugAssert(elevationChange >= -2 && elevationChange <= 2, "Elevation change is outside possible range");
           
            // If the firing hex is higher than the target hex, apply the higher elevation modifier
            if (elevationChange > 0)
            {
                odds += Rules.Instance.AttackFromHigherElevationModifier;
            }
            // If the firing hex is lower than the target hex, apply the lower elevation modifier
            else if (elevationChange < 0)
            {
                odds += Rules.Instance.AttackFromLowerElevationModifier;
            }

            return odds;
        }

        /// <summary>
        /// Hit odds for fire across one hexside from Hex1 into Hex2. It starts from
        /// HitChanceBetweenHexes and subtracts 1 for a Creek, RiverFord or Bridge side unless
        /// excludeWaterPenalties is set. It then adds the slope's CombatToHit terms, and finally
        /// subtracts 1 when Hex1 is higher or adds 1 when it is lower.
        /// </summary>
        internal int HitChanceAcrossHexside(Hexside hexside, bool excludeWaterPenalties)
        {
            int odds = -1;

            // Elevation therefore affects the result twice: once inside this call and again in the
            // final step of this method.
            odds = HitChanceBetweenHexes(hexside.Hex1, hexside.Hex2);
            Rules rules = Rules.Instance;

            // Grabs the type of the hexside between two adjacent hexes
            HexsideType hexsideType = GetHexside(hexside);

            // Other side types, Stream and River included, leave the odds unchanged here; Invalyd
            // throws.
            switch (hexsideType)
            {
                case HexsideType.Creek:
                case HexsideType.RiverFord:
                case HexsideType.Bridge:
                    if (excludeWaterPenalties == false)
                    {
                        odds -= 1;
                    }
                    break;
                case HexsideType.Invalyd:
                    throw new ArgumentException("Cannot calculate for an invalid hexside");
                default:
                    break;
            }

            // Factor in elevationChange
            int elevationChange = GetHexElevation(hexside.Hex1) - GetHexElevation(hexside.Hex2);
            // elevationChange here is Hex1 minus Hex2, firing minus target, which is the reverse
            // of the sign CostHexsideMovement uses.
            Utilities.DebugAssert(elevationChange >= -2 && elevationChange <= 2, "Elevation change is outside possible range");

            // Grabs the slope of the hexside between two adjacent hexes
            HexsideSlope hexslopeType = GetHexSlope(hexside);

            switch (hexslopeType)
            {
                // On an Escarpment a higher shooter adds PositiveEscarpmentModifier; in every
                // other case, level ground included, NegativeEscarpmentModifier's CombatToHit is
                // subtracted.
                case HexsideSlope.Escarpment:
                    if (elevationChange > 0)
                    {
                        odds += rules.GetTerrainModifier("PositiveEscarpmentModifier").CombatToHit;
                    }
                    else
                    {
                        odds -= rules.GetTerrainModifier("NegativeEscarpmentModifier").CombatToHit;
                    }
                    break;
                // On a Slope a higher shooter adds the positive modifier, and every other case,
                // level ground included, adds the negative one.
                case HexsideSlope.Slope:
                    if (elevationChange > 0)
                    {
                        odds += rules.GetTerrainModifier("PositiveSlopeModifier").CombatToHit;
                    }
                    else
                    {
                        odds += rules.GetTerrainModifier("NegativeSlopeModifier").CombatToHit;
                    }
                    break;
                case HexsideSlope.Gradient: // do nothing
                    odds += 0;
                    break;
                case HexsideSlope.Plain: // do nothing
                    odds += 0;
                    break;
                case HexsideSlope.Valley: // do nothing
                    odds += 0;
                    break;
                // Invalyd, returned for a missing slope table, has no case and throws.
                default:
                    throw new ArgumentException("HexsideType movement cost not implemented for hexslope " + hexslopeType);
            }

            // Example: Hex1 at 1 firing on Hex2 at 0 across a Slope side. HitChanceBetweenHexes
            // has already added AttackFromHigherElevationModifier, PositiveSlopeModifier's
            // CombatToHit has been added above, and 1 is subtracted here.
            if (elevationChange > 0)
            {
                odds -= 1;
            }
            else if(elevationChange < 0)
            {
                odds += 1;
            }

            return odds;
        } 

        #region Internal Members and Variables

        public const float HorizontalOffset = 0.75f;

        /// <summary>
        /// Set only by the constructors and Load. Index conversion, bounds checks and the sizes of
        /// the per-hex lookup arrays all derive from them.
        /// </summary>
        private int height;
        private int width;
        
        /// <summary>
        /// Sparse terrain by hex index; missing hexes read as Clear.
        /// </summary>
        private SerializableDictionari<int, HexType> hexes;
        /// <summary>
        /// Hexside features as stored by Load or SetHexside. Save and GetAllHexsidesOfType read
        /// this table, while GetHexside reads hexsideTypeLUT.
        /// </summary>
        private SerializableDictionari<Hexside, HexsideType> hexsides;
        /// <summary>
        /// Sparse elevations by hex index; missing hexes are at 0.
        /// </summary>
        private SerializableDictionari<int, int> hexElevations;
        /// <summary>
        /// Sparse slopes by hexside. The table can be null, which GetHexSlope reports as Invalyd
        /// and SetHexSlope replaces with a new table.
        /// </summary>
        private SerializableDictionari<Hexside, HexsideSlope> hexSlopes;

        // we need this set of members for caching results of certain functions.
        private SerializableDictionari<int, SerializableDictionari<int, int>> hexDistanceMemoization = new SerializableDictionari<int, SerializableDictionari<int, int>>();
        /// <summary>
        /// Per-instance caches, each guarded by locking on itself. Distances are keyed by lower
        /// index and then higher index, and range sets by hex and then range. Both results depend
        /// only on the grid size, not on terrain.
        /// </summary>
        private SerializableDictionari<int, SerializableDictionari<int, HashSet<int>>> hexRangeMemoization = new SerializableDictionari<int, SerializableDictionari<int, HashSet<int>>>();

        /// <summary>
        /// False until Load has filled costHexLUT. While it is false, CostHexsideMovement computes
        /// costs directly, which is how Load fills the table.
        /// </summary>
        private bool hexCostLUTReady;
        /// <summary>
        /// Per-hex movement cost into each on-grid neighbour, indexed as [from][to]; only Load
        /// builds it.
        /// </summary>
        private SerializableDictionari<int,float>[] costHexLUT;

        /// <summary>
        /// Per-hex hexside type toward each on-grid neighbour, with both directions filled; the
        /// value is Normal unless the file lists the side.
        /// </summary>
        private SerializableDictionari<int,HexsideType>[] hexsideTypeLUT;

        /// <summary>
        /// River hexsides found by Load, queried by isRiverHexside.
        /// </summary>
        private HashSet<Hexside> riverHexsideLUT;
        #endregion

        static Func<KeyValuePair<Hexside, HexsideType>, Hexside> hr;


    }
}
