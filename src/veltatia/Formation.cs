using System;
using FullSerializer;

namespace veltatia {
    /// <summary>
    /// Class that represents a game formation, such as a brigade or division
    /// </summary>
    [Serializable]
    public class Formation {
        /// <summary>
        /// Faction type
        /// </summary>
        public enum FactionType {
            /// <summary>Neutral/indepenedent</summary>
            Neutral = 0,

            /// <summary>Union</summary>
            USA = 1,

            /// <summary>Confederacy</summary>
            CSA = 2
        };

        /// <summary>
        /// Badge/icon associated with this formation
        /// </summary>
        [fsProperty]
        public string Badge;

        /// <summary>Color associated with this formation</summary>
        [fsProperty]
        public uint Color;

        /// <summary>Commander</summary>
        [fsProperty]
        public string Commander;

        /// <summary>Corps Commander </summary>
        [fsProperty]
        public string CorpsCommander;

        /// <summary>
        /// The turn when this formation appears on the map
        /// </summary>
        [fsProperty]
        public int StartingTurn;

        /// <summary> Faction </summary>
        [fsProperty]
        public int faction;

        /// <summary> Unique ID of this formation (zero is none) </summary>
        [fsProperty]
        protected int id;

        ///<summary> Constructor </summary>
        public Formation()
        {
        }


        /// <summary> Constructor</summary>
        /// <param name="commander">Commander</param>
        /// <param name="startingTurn">Starting Turn</param>
        /// <param name="faction">Faction</param>
        /// <param name="corpsCommander">Corps commander</param>
        /// <param name="id">Unique ID of this formation (zero is none)</param>
        // This should only be used for custom formations created at runtime
        public Formation(string commander, int startingTurn, FactionType faction, string corpsCommander, int id)
        {
            Commander = commander;
            CorpsCommander = corpsCommander;
            StartingTurn = startingTurn;
            // Faction is stored as an int so the serializer writes a number; the Faction property
            // casts it back.
            this.faction = (int) faction;
            this.id = id;
        }

        ///<summary>Formation faction as enum value</summary>
        public FactionType Faction {
            get { return (FactionType) faction; }
        }


        ///<summary>Formation unique ID </summary>
        public int ID {
            get { return id; }
            set { id = value; }
        }

        ///<summary>Opposing faction</summary>
        public FactionType EnemyFaction {
            // Any faction other than USA, Neutral included, gets USA as its enemy.
            get { return Faction == FactionType.USA ? FactionType.CSA : FactionType.USA; }
        }

        /// <summary>
        /// Convert a string to the corresponding faction
        /// </summary>
        /// <param name="s">The string (probably "USA or "CSA)</param>
        public static FactionType FactionFromString(string s)
        {
            // Conversion and failure on unknown text follow Utilities.ConvertToEnum.
            return Utilities.ConvertToEnum<FactionType>(s);
        }

        /// <summary>
        /// Faction opposed to the given faction
        /// </summary>
        public static FactionType FactionOpposedTo(FactionType aFaction)
        {
            // Here the test is on CSA, so Neutral gets CSA as its opponent; the two differ only
            // for Neutral.
            return aFaction == FactionType.CSA ? FactionType.USA : FactionType.CSA;
        }

        /// <summary>
        /// Convert a faction to a short string "U" "C" or "?"
        /// </summary>
        public static string FactionToShortString(FactionType aFaction)
        {
            if (aFaction == FactionType.CSA) return "C";
            if (aFaction == FactionType.USA) return "U";

            // Neutral and any out-of-range value fall through to the question mark.
            return "?";
        }

        /// <summary>
        /// Convert a faction to a string "USA" "CSA" or "?"
        /// </summary>
        public static string FactionToString(FactionType aFaction)
        {
            if (aFaction == FactionType.CSA) return "CSA";
            if (aFaction == FactionType.USA) return "USA";

            return "?";
        }


        /// <summary>
        /// Boring
        /// </summary>
        public void GetFormationColor(out float aRed, out float aGreen, out float aBlue)
        {
            // Color is a packed uint split into three float channels by Utilities.GetColors.
            Utilities.GetColors(Color, out aRed, out aGreen, out aBlue);
        }

        /// <summary>
        ///  Boring
        /// </summary>
        public void GetFactionColor(out float aRed, out float aGreen, out float aBlue)
        {
            // Only CSA gets the first colour; USA, Neutral and any other value get the second.
            if (Faction == FactionType.CSA) Utilities.GetColors(0x8F3132, out aRed, out aGreen, out aBlue);
            else Utilities.GetColors(0x175481, out aRed, out aGreen, out aBlue);
        }


        ///<summary>Nice printout for debug stuff</summary>
        public override string ToString()
        {
            // Built from Commander alone, so two formations with the same commander print alike.
            return "Formation " + Commander;
        }


        ///<summary> Same ID?</summary>
        public override bool Equals(object obj)
        {
            // Equality rests only on id; two formations with id zero, meaning none, count as
            // equal.
            if (obj == null) return false;

            var formationobj = obj as Formation;
            // The as cast also accepts subclasses of Formation, which then compare by id alone.
            if (formationobj == null) return false;


            return id == formationobj.id;
        }


        ///<summary>From ID, if needed</summary>
        public override int GetHashCode()
        {
            // Hash matches Equals by using id; changing ID while the formation sits in a hash set
            // or dictionary key loses it there.
            return id;
        }
    }
}
