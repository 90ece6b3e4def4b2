/*
 * Static helpers resolve relative paths against the persistent data directory to copy, delete,
 * test, read and write files. UI helpers toggle or recolour buttons and fit grids, tables and
 * widgets to a panel's clip region or size. Reading prefers a persisted file and falls back to a
 * bundled resource.
 */
using System;
using System.IO;
using UnityEngine;

namespace zaldatro
{

	public class Utilities
	{
		/// <summary>
		/// This is captured once when the class initialises; Path.Combine ignores it if a caller
		/// passes a rooted path.
		/// </summary>
		public static readonly String dataPath = Application.persistentDataPath;

		static internal void CopyFile( String anOldPath, String aNewPath )
		{
			String lOldPath = Path.Combine( dataPath, anOldPath );
			String lNewPath = Path.Combine( dataPath, aNewPath );
			// Overwrites any existing target file.
			File.Copy( lOldPath, lNewPath, true );
		} // CopyFile

		static internal void DeleteFile( String aPath )
		{
			String lPath = Path.Combine( dataPath, aPath );
			File.Delete( lPath );
		} // DeleteFile
		
		
		static internal void DebugAssert( Boolean check, String message)
		{
			// Logs an error instead of throwing, so execution carries on.
			if(!check)
				Debug.LogError("DebugAssert failed: " + message);
		}
		
		public static void EnableDisableButton( GameObject button, Boolean enabled )
		{
			// Acts only on a change, so repeated calls with the same flag leave the button alone.
			if( button.collider.enabled != enabled )
			{
				button.collider.enabled = enabled;
				
				UIButton btn = button.GetComponent<UIButton>();
				if( null != btn )
				{
					// Switching enabled off and on runs the component's OnDisable and OnEnable
					// callbacks while the object is active.
					btn.enabled = false;
					btn.enabled = true;
				}
			}
		}
		
		public static Boolean FileExists( String aPath )
		{
			String lPath = Path.Combine( dataPath, aPath );
			return File.Exists( lPath );
		} // FileExists
		
		public static void HighlightButton( GameObject button, Boolean highlight )
		{
			UIButton btn = button.GetComponent<UIButton>();
			if( null != btn )
			{
				// Green when highlighted, white otherwise; the enabled cycle below runs the
				// button's enable callbacks again after the colour changes.
				btn.defaultColor = highlight ? new Color( 0f, 1f, 0f ) : new Color( 1f, 1f, 1f );
				btn.enabled = false;
				btn.enabled = true;
			}
		}
		
		public static void MakeDirectory( String aPath )
		{
			String lPath = Path.Combine( dataPath, aPath );
			Directory.CreateDirectory( lPath );
		} // MakeDirectory
		
		public static String ReadFileText( String filename )
		{
			String fullpath = Path.Combine(dataPath, filename);
			
			// A persisted copy wins over the bundled resource under Resources/Data.
			if( File.Exists( fullpath ) )
			{
				return File.ReadAllText(fullpath);
			}
			
			TextAsset txt = Resources.Load<TextAsset>("Data/"+ filename);
	
			// Neither source has the file, so the caller gets an exception rather than null.
			if(txt==null)
				throw new System.ArgumentException("Text for file '"+filename+"' was not provisioned in the Game Controller fileData dictionary");
				
			return txt.text;
		} // ReadFileText
				
		public static void WriteFileText(String filename, String contents)
		{
			if(null == contents)
			{
				Debug.LogWarning("WriteFileText unable to write null contents to " + filename);
				return;
			}
			
			filename = Path.Combine( dataPath, filename );
			Debug.Log("Writing " + contents.Length  + " bytes out to file: " + filename);
			
			// StreamWriter replaces any existing file, and disposing it flushes and closes the
			// file.
			using( StreamWriter outfile = new StreamWriter(filename))
				 outfile.Write(contents);
		} // WriteFileText
		
		
		public static void JustifyInPanel( GameObject gameObject, UIPanel panel, AxisType axes )
		{
			// Either, both or neither component may be present; each one found is adjusted.
			UIGrid grid = gameObject.GetComponent<UIGrid>();
			UITable table = gameObject.GetComponent<UITable>();

			Vector3 origin = gameObject.transform.localPosition;

			if( axes == AxisType.X_And_Y || axes == AxisType.X_Only )
			{
				origin.x = panel.finalClipRegion.x;
				
				// For a grid, you can usually just set the cell width under normal
				// circumstances, but for a table, since we need to move it over a
				// half panel's width (since the pivot is center), we have to fix
				// that up after the grid has repositioned its children.
				if( null != grid ) grid.cellWidth = panel.finalClipRegion.z;
				// Example: a clip width of 400 moves the table 200 left of the region's x.
				if( null != table ) origin.x -= panel.finalClipRegion.z / 2;
			}
			
			if( axes == AxisType.X_And_Y || axes == AxisType.Y_Only )
			{
				origin.y = panel.finalClipRegion.y;
				if( null != grid ) grid.cellHeight = panel.finalClipRegion.w;
				// Example: a clip height of 300 raises the table 150 above the region's y.
				if( null != table ) origin.y += panel.finalClipRegion.w / 2;
			}
			gameObject.transform.localPosition = origin;
		} // JustifyInPanel
		
		public static void ResizeToPanel( GameObject gameObject, UIPanel panel, AxisType axes )
		{
			UIWidget widget = gameObject.GetComponent<UIWidget>();
			
			if( axes == AxisType.X_And_Y || axes == AxisType.X_Only )
			{
				if( (Int32)panel.width != widget.width )
				{
					// Casting truncates, so a panel width of 399.7 gives 399.
					widget.width = (Int32)(panel.width);
				}
			}
			if( axes == AxisType.X_And_Y || axes == AxisType.Y_Only )
			{
				if( (Int32)panel.height != widget.height )
				{
					widget.height = (Int32)(panel.height);
				}
			}
		} // ResizeToPanel	
		
	} // class Utilities
} // namespace zaldatro
