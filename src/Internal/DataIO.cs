/*
 * Writes and reads depth recordings as a sequence of binary frame records. Each record has a 0xFE
 * delimiter, an int64 frame number, three position floats, four rotation floats and sixteen matrix
 * floats, which is 101 bytes. After those come an int32 length and that many depth bytes.
 * OpenWrite or OpenRead must come first. SetFrame seeks by a fixed block size, so readers expect
 * each record padded to the same length. Close releases the writer, reader and stream and returns
 * to idle.
 */
using System;
using System.IO;
using UnityEngine;

namespace DorvaRa.API.Internal
{
    internal class DataIO
    {
        private enum Mode
        {
            IDLE, WRITING, READING
        }

        private string fileName;

        private Stream stream;
        private BinaryWriter writer;
        private BinaryReader reader;

        /// <summary>
        /// Checked only by the append path; reads do not look at it.
        /// </summary>
        private Mode mode = Mode.IDLE;
        private byte DELIMITER = 0xFE;

        public DataIO(string fileName)
        {
            this.fileName = fileName;
        }

        
        /// <summary>
        /// Creates any missing directory first.
        /// </summary>
        public void OpenWrite()
        {
            var dirName = System.IO.Path.GetDirectoryName(fileName);
            if (!Directory.Exists(dirName))
            {
                Directory.CreateDirectory(dirName);
            }

            // File.Create truncates, so no bytes of an earlier, longer recording remain.
            stream = File.Create(fileName);
            writer = new BinaryWriter(stream);
            mode = Mode.WRITING;
        }

        public void OpenRead()
        {
            stream = File.OpenRead(fileName);
            reader = new BinaryReader(stream);
            mode = Mode.READING;
        }

        /// <summary>
        /// Needs an open stream.
        /// </summary>
        public void Rewind()
        {
            stream.Position = 0;
        }

        /// <summary>
        /// Throws when no file is open, rather than returning a value.
        /// </summary>
        public bool EOF
        {
            get
            {
                if (stream != null)
                {
                    return (stream.Position == stream.Length);
                }
                else
                {
                    throw new Exception("File is not opened");
                }
            }
        }

        /// <summary>
        /// A call made before OpenWrite logs a warning and writes nothing, and the Append overloads
        /// then reach the writer with nothing open.
        /// </summary>
        private void CommonAppend(long frameNumber, Vector3 pos, Quaternion rot, Matrix4x4 ivp)
        {
            if (mode != Mode.WRITING)
            {
                Debug.LogWarning("OpenWrite has to be called before calling Append()");
                return;
            }

            writer.Write(DELIMITER);

            // Header
            writer.Write(frameNumber);
            writer.Write(pos.x);
            writer.Write(pos.y);
            writer.Write(pos.z);
            writer.Write(rot.x);
            writer.Write(rot.y);
            writer.Write(rot.z);
            writer.Write(rot.w);

            // ivp
            writer.Write(ivp.m00);
            writer.Write(ivp.m01);
            writer.Write(ivp.m02);
            writer.Write(ivp.m03);
            writer.Write(ivp.m10);
            writer.Write(ivp.m11);
            writer.Write(ivp.m12);
            writer.Write(ivp.m13);
            writer.Write(ivp.m20);
            writer.Write(ivp.m21);
            writer.Write(ivp.m22);
            writer.Write(ivp.m23);
            writer.Write(ivp.m30);
            writer.Write(ivp.m31);
            writer.Write(ivp.m32);
            writer.Write(ivp.m33);
        }

        /// <summary>
        /// Writes the texture's raw bytes with their length, so the record size follows the texture
        /// format and size.
        /// </summary>
        public void Append(long frameNumber, Vector3 pos, Quaternion rot, Matrix4x4 ivp, ref Texture2D depthTex)
        {
            CommonAppend(frameNumber, pos, rot, ivp);

            // Data
            var rawData = depthTex.GetRawTextureData();

            writer.Write(rawData.Length);
            writer.Write(rawData);
        }

        public void Append(long frameNumber, Vector3 pos, Quaternion rot, Matrix4x4 ivp, ref byte[] depthData)
        {
            Append(frameNumber, pos, rot, ivp, ref depthData, depthData.Length);
        }

        /// <summary>
        /// ディスクに書き込む前にあらかじめ決められた大きさに 
        /// byte[] depthData を 伸長してあることが前提。
        /// </summary>
        public void Append(long frameNumber, Vector3 pos, Quaternion rot, Matrix4x4 ivp, ref byte[] depthData, int depthDataLength)
        {
            CommonAppend(frameNumber, pos, rot, ivp);

            writer.Write(depthDataLength);
            writer.Write(depthData, 0, depthDataLength);
        }

        /// <summary>
        /// A long offset, e.g. block 100,000 at frame 30 lands on byte 3,000,000.
        /// </summary>
        public void SetFrame(long frameNumber, int blockSize)
        {
            stream.Position = blockSize * frameNumber;
        }

        private void CommonRead(out long frameNumber, out Vector3 pos, out Quaternion rot, out Matrix4x4 ivp)
        {
            // A wrong byte here, e.g. from a seek into the middle of a record, throws.
            byte delimiter = reader.ReadByte();
            if (delimiter != DELIMITER)
            {
                throw new Exception("InvalidDataException");
            }
            frameNumber = reader.ReadInt64();

            float posX = reader.ReadSingle();
            float posY = reader.ReadSingle();
            float posZ = reader.ReadSingle();
            pos = new Vector3(posX, posY, posZ);

            float rotX = reader.ReadSingle();
            float rotY = reader.ReadSingle();
            float rotZ = reader.ReadSingle();
            float rotW = reader.ReadSingle();
            rot = new Quaternion(rotX, rotY, rotZ, rotW);

            ivp = new Matrix4x4();
            ivp.m00 = reader.ReadSingle();
            ivp.m01 = reader.ReadSingle();
            ivp.m02 = reader.ReadSingle();
            ivp.m03 = reader.ReadSingle();
            ivp.m10 = reader.ReadSingle();
            ivp.m11 = reader.ReadSingle();
            ivp.m12 = reader.ReadSingle();
            ivp.m13 = reader.ReadSingle();
            ivp.m20 = reader.ReadSingle();
            ivp.m21 = reader.ReadSingle();
            ivp.m22 = reader.ReadSingle();
            ivp.m23 = reader.ReadSingle();
            ivp.m30 = reader.ReadSingle();
            ivp.m31 = reader.ReadSingle();
            ivp.m32 = reader.ReadSingle();
            ivp.m33 = reader.ReadSingle();
        }

        public void Read(out long frameNumber, out Vector3 pos, out Quaternion rot, out  Matrix4x4 ivp, ref byte[] depthData)
        {
            CommonRead(out frameNumber, out pos, out rot, out ivp);

            // The ref array is replaced by a new one of the read length, which may be shorter if
            // the file ends early.
            int length = reader.ReadInt32();
            depthData = reader.ReadBytes(length);
        }

        public void Read(out long frameNumber, out Vector3 pos, out Quaternion rot, out Matrix4x4 ivp, ref Texture2D depthTex)
        {
            CommonRead(out frameNumber, out pos, out rot, out ivp);

            int length = reader.ReadInt32();
            var rawData = reader.ReadBytes(length);
            // The byte count must match the texture's size and format; Apply then uploads it to
            // the GPU.
            depthTex.LoadRawTextureData(rawData);
            depthTex.Apply();
        }

        /// <summary>
        /// Null checks make a second call do nothing further.
        /// </summary>
        public void Close()
        {
            mode = Mode.IDLE;

            if (writer != null)
            {
                writer.Close();
                writer = null;
            }

            if (reader != null)
            {
                reader.Close();
                reader = null;
            }

            if (stream != null)
            {
                stream.Close();
                stream = null;
            }
        }
    }
}
