/*
 * Reads and writes a simple binary protocol on a NetworkStream that Begin attaches and End drops.
 * Ints are four bytes in BitConverter order, GUIDs are written as Guid.ToByteArray, and strings
 * are a four-byte byte count followed by UTF-16 text. A list entry is an int followed by such a
 * string. Most methods do nothing and return a default when no stream is attached; on failure they
 * log the exception to the console and throw a new plain Exception. String and list reads take
 * their text through ReadBytes.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PsmDeviceExe
{
    public class SocketStream
    {
        //-------------------------------
        // public
        //-------------------------------
        public struct ListData
        {
            public int num;
            public string informations;
        }

        public SocketStream(string name)
        {
        }

        ~SocketStream()
        {
            stream = null;
        }

        public void Begin(NetworkStream stream)
        {
            this.stream = stream;
        }

        public void End()
        {
            stream = null;
        }

        /// <summary>
        /// Polls every millisecond until data is waiting on the stream passed in, which can differ
        /// from the attached one, and blocks until then.
        /// </summary>
        public void WaitReceiveData(NetworkStream stream)
        {
            while( !stream.DataAvailable ) { Thread.Sleep(1); }
        }
        
        public void WriteGuid(string strGuid)
        {
            try
            {
                if ( stream != null )
                {
                    Guid guid = new Guid(strGuid);
                    stream.Write(guid.ToByteArray(), 0, guid.ToByteArray().Length);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                throw new Exception();
            }
        }
        
        public void WriteInt(int num)
        {
            try
            {
                if ( stream != null )
                {
                    // Four bytes in the machine's byte order, as BitConverter gives them.
                    stream.Write(BitConverter.GetBytes(num), 0, sizeof(Int32));
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                throw new Exception();
            }
        }
        
        public void WriteString(string str)
        {
            try
            {
                if ( stream != null )
                {
                    // The prefix counts bytes, not characters: UTF-16 uses two bytes per char, so
                    // "abc" is sent as 6 followed by six bytes, ten in all.
                    int size = str.Length*2;
                    byte[] buffer = new byte[size + 4];
                    int total = 0;
                
                    Array.Copy(BitConverter.GetBytes(size), buffer, 4);
                    total += sizeof(int);
                
                    Array.Copy(Encoding.Unicode.GetBytes(str), 0, buffer, total, size);
                    total += size;
                
                    stream.Write(buffer, 0, total);
                }
            }
            catch (Exception ex)
            {
                // A write failure drops the stream and, like the other writers, is thrown on to
                // the caller.
                System.Console.WriteLine(ex.ToString());
                stream = null;
                throw new Exception();
            }
        }
        
        public void WriteList(ListData listData)
        {
            try
            {
                // Same layout as WriteString with num first, e.g. num 2 and "ab" give 4 + 4 + 4 =
                // 12 bytes.
                int size = listData.informations.Length*2;
                byte[] buffer = new byte[8 + size];
                int total = 0;
            
                Array.Copy(BitConverter.GetBytes(listData.num), buffer, 4);
                total += sizeof(int);
            
                Array.Copy(BitConverter.GetBytes( size ), 0, buffer, total, 4);
                total += sizeof(int);

                Array.Copy(Encoding.Unicode.GetBytes(listData.informations), 0, buffer, total, size);
                total += size;
            
                stream.Write(buffer, 0, total);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                throw new Exception();
            }
        }
        
        public Guid ReadGuid()
        {
            try
            {
                if ( stream != null )
                {
                    byte[] buffer = new byte[Utility.GUID_LEN];
                    stream.Read(buffer, 0, Utility.GUID_LEN);
                    return new Guid(buffer);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                throw new Exception();
            }
            // The empty GUID is returned when no stream is attached.
            return new Guid();
        }


        public int ReadInt()
        {
            try
            {
                if ( stream != null )
                {
                    byte[] buffer = new byte[10];
                    stream.Read(buffer, 0, sizeof(int));
                    // Only the first four bytes of the buffer are filled and decoded.
                    return BitConverter.ToInt32(buffer, 0);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                throw new Exception();
            }
            return 0;
        }


        public string ReadString()
        {
            try
            {
                if ( stream != null )
                {
                    string rtn = "";
                
                    int size = ReadInt();
                
                    // A size of zero or below yields the empty string without reading further.
                    if ( 0 < size )
                    {
                        byte[] buffer = ReadBytes(size);

                        rtn = Encoding.Unicode.GetString(buffer);
                    }
                    return rtn;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                throw new Exception();
            }
            return "";
        }

        public ListData ReadList()
        {
            ListData rtn;
            rtn.num = -1;
            rtn.informations = "";
        
            try
            {
                if ( stream != null )
                {
                    // Fields are read in the order WriteList writes them.
                    rtn.num = ReadInt();
                    int size = ReadInt();
                
                    if ( 0 < size )
                    {
                        byte[] buffer = ReadBytes(size);
                    
                        rtn.informations = Encoding.Unicode.GetString(buffer);
                    }
                    return rtn;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
                throw new Exception();
            }
            return rtn;
        }
        
        //-------------------------------
        // private
        //-------------------------------
        private volatile NetworkStream stream;

        /// <summary>
        /// Network reads may return fewer bytes than asked, so this collects chunks of at most 4096
        /// bytes until size bytes have arrived; if the stream ends first, the shorter array is
        /// returned. For example, size 10000 reads 4096, 4096, then 1808.
        /// </summary>
        private byte[] ReadBytes(int size)
        {
            using (MemoryStream received = new MemoryStream())
            {
                byte[] chunk = new byte[4096];
                int remaining = size;
                while (remaining > 0)
                {
                    // Math.Min keeps the last read from taking bytes that belong to the next
                    // message.
                    int read = stream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (read <= 0)
                        break;
                    received.Write(chunk, 0, read);
                    remaining -= read;
                }
                return received.ToArray();
            }
        }
    }
}
