using System;

namespace tsfile2u
{
	/// <summary>
	/// State shared by the readers: the sender, the packet sizes and the open flag.
	/// </summary>
	abstract class TsReaderBase : ICallBack
	{
		protected TsPacketSender sender;
		internal bool isOpen;
		/// <summary>
		/// Bytes of one read block
		/// </summary>
		protected int readByteSize = 188 * 1024 * 4;
		protected bool isFileEnd;
		/// <summary>
		/// True only when the last detection found a TS packet size
		/// </summary>
		internal bool isTsFile;
		int read_packet_size = 188;
		int last_sec;

		internal TsPacketSender TsSender
		{
			get
			{
				return sender;
			}
			set
			{
				sender = value;
			}
		}

		/// <summary>
		/// Packet size of the file; a failed detection (0) keeps the last size and clears isTsFile.
		/// </summary>
		internal int ReadPacketSize
		{
			get
			{
				return read_packet_size;
			}
			set
			{
				isTsFile = value > 0;
				if (isTsFile)
				{
					read_packet_size = value;
				}
			}
		}

		internal int SendPacketSize
		{
			get
			{
				return 188;
			}
		}

		/// <summary>
		/// Each packet handed to the sender is cut to 188 bytes.
		/// </summary>
		internal bool isPacket188Byte
		{
			get
			{
				return true;
			}
		}

		internal bool isLoop
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Keeps the last played second.
		/// </summary>
		internal void setLastSec( int sec )
		{
			last_sec = sec;
		}

		protected virtual bool open()
		{
			isOpen = true;
			return true;
		}

		protected virtual bool close()
		{
			isOpen = false;
			return true;
		}

		protected virtual bool setFilename( string filename, long fileLength )
		{
			return true;
		}

		// No class of this program listens to these.
		public virtual void callback4SeekEnd()
		{
		}

		public virtual void callback4PlayStart()
		{
		}

		public virtual void callback4PlayEnd()
		{
		}

		public virtual void callback4ChangeFullsec()
		{
		}
	}
}
