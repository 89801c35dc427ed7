/*
 * Passes raw bytes, UTF-8 text or binary-serialized objects between windows through the
 * WM_COPYDATA message. Each public SendData overload turns its input into bytes and hands them to
 * the private SendData, tagged with a DataType in dwData. The private SendData copies them to
 * unmanaged memory for the SendMessage call and frees that memory afterwards. A receiver passes
 * the Message to GetDataType to read the tag, then to the matching reader; GetString and GetObject
 * both build on GetBytes, which copies cbData bytes out of the sender's buffer.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace XBook.Lib
{
	public static class CrossProcess
	{
		public const int WM_COPYDATA = 0x004A;

		public enum DataType : uint
		{
			UNKNOW		= 0,
			BYTE		= 1,
			TEXT		= 2,
			OBJECT		= 3
		}

		[DllImport("User32.dll", EntryPoint = "SendMessage")]
		public static extern int SendMessage(
			IntPtr hWnd,
			int Msg,
			int wParam,
			ref COPYDATASTRUCT lParam
		);

		public struct COPYDATASTRUCT
		{
			public IntPtr dwData;
			public int cbData;
			public IntPtr lpData;
		}

		/// <summary>
		/// Freeing right after SendMessage relies on SendMessage blocking until the target window
		/// has handled the message, so receivers must copy the data out while handling it, as
		/// GetBytes does.
		/// </summary>
		private static void SendData(IntPtr window_handle, byte[] data, DataType type)
		{
			COPYDATASTRUCT cds;
			cds.dwData = (IntPtr)(long)type;
			cds.cbData = data.Length;
			cds.lpData = Marshal.AllocHGlobal(data.Length);
			Marshal.Copy(data, 0, cds.lpData, data.Length);
			SendMessage(window_handle, WM_COPYDATA, 0, ref cds);
			Marshal.FreeHGlobal(cds.lpData);
		}

		public static void SendData(IntPtr window_handle, byte[] data)
		{
			SendData(window_handle, data, DataType.BYTE);
		}

		public static void SendData(IntPtr window_handle, string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			SendData(window_handle, data, DataType.TEXT);
		}

		public static void SendData(IntPtr window_handle, object obj)
		{
			MemoryStream ms = new MemoryStream();
			BinaryFormatter formatter = new BinaryFormatter();
			formatter.Serialize(ms, obj);
			byte[] data = ms.GetBuffer();
			ms.Close();
			ms.Dispose();
			SendData(window_handle, data, DataType.OBJECT);
		}

		/// <summary>
		/// Any failure to read the structure yields UNKNOW, so a receiver can treat the message as
		/// unrecognised without catching.
		/// </summary>
		public static DataType GetDataType(Message m)
		{
			try
			{
				COPYDATASTRUCT cds = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));
				return (DataType)(int)cds.dwData;
			}
			catch
			{
				return DataType.UNKNOW;
			}
		}

		public static byte[] GetBytes(Message m)
		{
			COPYDATASTRUCT cds = (COPYDATASTRUCT)m.GetLParam(typeof(COPYDATASTRUCT));
			byte[] data = new byte[cds.cbData];
			Marshal.Copy(cds.lpData, data, 0, data.Length);
			return data;
		}

		/// <summary>
		/// Only decoding sits inside the try; GetBytes runs before it, so its exceptions still
		/// reach the caller, while a decoding exception becomes an empty string.
		/// </summary>
		public static string GetString(Message m)
		{
			byte[] data = GetBytes(m);
			try
			{
				return Encoding.UTF8.GetString(data);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Any deserialization failure returns null, including a type refused by NoTypes.
		/// </summary>
		public static object GetObject(Message m)
		{
			byte[] data = GetBytes(m);
			try
			{
				MemoryStream ms = new MemoryStream(data);
				BinaryFormatter formatter = new BinaryFormatter();
				// The bytes come from any process: a message naming a type is refused before an object
				// of it is made, so only what the format holds without one (a string, an array of
				// primitives or strings) is read.
				formatter.Binder = new NoTypes();
				return formatter.Deserialize(ms);
			}
			catch
			{
				return null;
			}
		}

		private sealed class NoTypes : System.Runtime.Serialization.SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				throw new System.Runtime.Serialization.SerializationException("refused type " + typeName);
			}
		}
	}
}
