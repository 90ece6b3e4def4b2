/*
 * Fills this asset's properties from a key=value text resource under Data/. Each key is matched to
 * a public property by reflection, and its value is converted to that property's type. Load either
 * returns true, or logs a warning and rethrows.
 */
using UnityEngine;
using System.Linq;
using System.Reflection;
using System;
using System.Collections.Generic;

public class MapConfig : ScriptableObject {

    public Vector2 GridSize { get; set; }

    public Vector2 HexPixelSize { get; set; }

    public Vector2 PixelOffset { get; set; }

    public string MapName { get; set; }

    void Awake() {
    }

    public bool Load(string filename) {
        try {
            // Load file from data folder
            Dictionary<string, string> data = new Dictionary<string, string>();
            string contents = Resources.Load<TextAsset>("Data/" + filename).text;
            // Lines are then filtered: a line containing '#' anywhere is dropped, as is a blank
            // line or one without '='. Each kept line is split on '=', so any text after a second
            // '=' is lost. A repeated key makes ToDictionary throw into the catch below.
            string[] lines = contents.Split('\n');

            // Remove comments and empty lines
            string[] valueLines = lines.Where(str =>
                !str.Contains('#')
                && str.Trim().Length > 0
                && str.Contains('=')
            ).ToArray();


            // Seperate into key value pairs
            data =
                (from l in valueLines
                 let kv = l.Split('=')
                 select kv)
               .ToDictionary(a => a[0].Trim(), a => a[1].Trim());

            // Attach settings to this object
            foreach (KeyValuePair<string, string> kv in data) {
                // The key must match a property name exactly, e.g. "GridSize"; unknown keys are
                // logged and skipped rather than failing the load.
                PropertyInfo info = GetType().GetProperty(kv.Key);

                // If the setting refers to a valid property in the class
                if (info != null) {
                    string[] split = kv.Value.Split(',');
                    // Any value with a comma is read as two integers into a Vector2, e.g. "12,8"
                    // gives (12, 8).
                    if (split.Length > 1) {
                        Vector2 value = new Vector2(
                            Convert.ToInt32(split[0]),
                            Convert.ToInt32(split[1])
                        );
                        info.SetValue(this, value, null);
                    }
                    else {
                        // Other values go through Convert.ChangeType, so a string property
                        // receives the trimmed text as is.
                        info.SetValue(this, Convert.ChangeType(kv.Value, info.PropertyType), null);
                    }
                } else {
                    Debug.Log("The map config data file refers to a property that doesn't exist (" + kv.Key + ")");
                }
            }
        } catch (Exception exc) {
            Debug.LogWarning("Error reading file (" + filename + ") : " + exc.Message);
            throw exc;
        }
        
        return true;
    }
}
