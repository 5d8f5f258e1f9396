/*
 * Writes the packets handed over by the TsPacketSender base to a file and rolls over to numbered
 * file names. Each send writes and flushes under a lock. clear closes a file that has data and
 * opens the next free name, and close deletes a file that stayed empty.
 */
using System.IO;

namespace tsfile2u
{
	/// <summary>
	/// Composite Pattern
	/// </summary>

	class TsFileWriter : TsPacketSender
	{
		int file_number;
		FileStream fStream;
		string filepath = "";
		string start_filepath = "";
		private object objWriteLock = new object();
		internal TsFileWriter()
		{
			this.PacketCount = 10000;
			is_setup_ok = true;
		}
		internal virtual void setFilename( string filepath )
		{
			this.filepath = filepath;
			start_filepath = this.filepath;
			createFilename();
		}
		/// <summary>
		/// Returns false and writes nothing when no file is open.
		/// </summary>
		protected override bool send( byte[] data, int size )
		{
			lock (objWriteLock)
			{
				if (fStream != null && data != null)
				{
					fStream.Write(data, 0, size);
					fStream.Flush();
					return true;
				}
				return false;
			}
		}
		internal override bool open()
		{
			lock (objWriteLock)
			{
				// close calls send_all and closes the current file; FileMode.Create then truncates
				// any file already at the path.
				close();
				if (fStream != null)
				{
					fStream.Close();
				}

				if ( filepath != "" )
				{
					fStream = new FileStream( filepath, FileMode.Create);
				}
			}
			return true;
		}
		/// <summary>
		/// An empty file is deleted on close, so a split just before the end leaves no zero-byte
		/// part.
		/// </summary>
		internal override bool close()
		{
			lock (objWriteLock)
			{
				send_all();
				if ( fStream != null)
				{
					//何も書かれなかったファイルは削除する
					long length = fStream.Length;
					fStream.Close();
					if (length == 0)
					{
						File.Delete(filepath);
					}
				}
			}
			fStream = null;
			return true;
		}
		internal override void clear()
		{
			send_all();
			base.clear();
			lock (objWriteLock)
			{
				try
				{
					// A file with nothing written yet is kept and reused, so a split before any
					// data makes no new name.
					if (fStream != null && fStream.Length != 0)
					{
						close();
						createFilename();	//次のファイル名を作る
						open();
					}
				}
				catch (System.Exception e)
				{
					// The next part could not be made: the error goes to the reader, which
					// stops, rather than every later packet being dropped.
					lastException = e;
					throw;
				}
			}
		}
		/// <summary>
		/// 新しいファイル名を生成する
		/// </summary>
		/// <returns></returns>
		protected string createFilename()
		{
			string extension = Path.GetExtension(start_filepath);
			string path_without_extension = Path.Combine( Path.GetDirectoryName( start_filepath ), Path.GetFileNameWithoutExtension(start_filepath));
			// Example: rec.ts exists, so rec(1).ts is tried, then rec(2).ts. file_number is never
			// reset, so later parts count up from the last number used.
			while (File.Exists(filepath))
			{
				file_number++;
				filepath = path_without_extension+"("+file_number+")"+extension;
			}
			return filepath;
		}
		internal string getFilename()
		{
			return filepath;
		}
	}
}
