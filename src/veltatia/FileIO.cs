/*
 * Routes file reads and writes through a lazily created singleton whose read and write delegates
 * the host must assign before any call. ReadFile and WriteFile forward to those delegates and
 * throw InvalidOperationException while the matching one is still null.
 */
using System;

namespace veltatia {

	public class FileIO {
		
		public delegate string ReadFileCallback(string filename);
		public delegate void WriteFileCallback(string filename, string contents);
		
		private static FileIO instance = null;
		
		
		private FileIO()
		{
			// default these to null so we don't make calls in the library before the methods are set
			ReadFileMethod = null;
			WriteFileMethod = null;
		}
		
		private static object locker = new object();

		public static FileIO Instance {
			get {
				// Double-checked locking: the outer test skips the lock once the instance exists,
				// and the inner test stops two threads that both passed the outer test from
				// creating two instances.
				if( instance == null )
				{
					lock (locker) {
						if( instance == null )
						{
							instance = new FileIO();
						}
					}
				}
				return instance;
			}
		}
		
		public ReadFileCallback ReadFileMethod {get;set;}
		public WriteFileCallback WriteFileMethod {get;set;}
		
		public string ReadFile(string filename)
		{
			String contents = String.Empty;
			if(ReadFileMethod != null)
			{
				contents = ReadFileMethod(filename);
			}
			else
			{
				throw new InvalidOperationException("Cannot read from file - FileIO.ReadFileMethod has not yet been set");
			}
			return contents;
		}
		
		public void WriteFile(string filename, string contents)
		{
			if(WriteFileMethod != null)
			{
				WriteFileMethod(filename, contents);
			}
			else
			{
				throw new InvalidOperationException("Cannot write to file - FileIO.WriteFileMethod has not yet been set");
			}
		}
	}
}
