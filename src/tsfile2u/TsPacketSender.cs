using System;
using System.IO;

namespace tsfile2u
{
	/// <summary>
	/// Buffers pushed packets and hands full buffers to send().
	/// </summary>
	abstract class TsPacketSender
	{
		protected int packet_size = 188;
		protected bool is_setup_ok;
		/// <summary>
		/// Packets buffered before a send
		/// </summary>
		internal int PacketCount = 100;
		internal Exception lastException;
		internal bool Is1Seg;
		byte[] buffer;
		int buffer_pos;

		protected abstract bool send( byte[] data, int size );
		internal abstract bool open();
		internal abstract bool close();

		/// <summary>
		/// Buffers size bytes; returns size, or -1 when a send fails.
		/// </summary>
		internal virtual int push( byte[] data, int offset, int size )
		{
			try
			{
				if (buffer == null || buffer.Length != PacketCount * packet_size)
				{
					send_all();
					buffer = new byte[PacketCount * packet_size];
				}
				int done = 0;
				while (done < size)
				{
					int copy = Math.Min(size - done, buffer.Length - buffer_pos);
					Array.Copy(data, offset + done, buffer, buffer_pos, copy);
					buffer_pos += copy;
					done += copy;
					if (buffer_pos == buffer.Length)
					{
						buffer_pos = 0;
						if (!send(buffer, buffer.Length))
						{
							lastException = new IOException("パケットの送信に失敗しました。");
							return -1;
						}
					}
				}
				return size;
			}
			catch (Exception ex)
			{
				lastException = ex;
				return -1;
			}
		}

		/// <summary>
		/// Sends what is buffered.
		/// </summary>
		internal void send_all()
		{
			if (buffer_pos > 0)
			{
				int size = buffer_pos;
				buffer_pos = 0;
				send(buffer, size);
			}
		}

		/// <summary>
		/// Drops what is buffered.
		/// </summary>
		internal virtual void clear()
		{
			buffer_pos = 0;
		}
	}
}
