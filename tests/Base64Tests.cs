/*
 * Checks the Base64 and checksum helpers of ComInterOpClass, using temp files: decoding text as
 * UTF-8, writing decoded bytes to a path, reading a file into Base64 and hashing a file.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace ComInterOpExample.Tests
{
    public class Base64Tests
    {
        private readonly ComInterOpClass com = new ComInterOpClass();

        [Fact]
        public void Base64DecodeReadsUtf8()
        {
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("Panadería año"));
            Assert.Equal("Panadería año", com.Base64Decode(base64));
        }

        [Fact]
        public void Base64toArrayByteWritesTheDecodedBytes()
        {
            string path = Path.GetTempFileName();
            // GetTempFileName creates the file, so it is deleted first; the later File.Exists
            // checks then show whether base64toArrayByte itself created it.
            File.Delete(path);

            Assert.Equal("OK", com.base64toArrayByte(path, Convert.ToBase64String(new byte[] { 0, 1, 254, 255 })));
            Assert.Equal(new byte[] { 0, 1, 254, 255 }, File.ReadAllBytes(path));
            File.Delete(path);

            // Empty Base64 writes nothing
            Assert.Equal("", com.base64toArrayByte(path, ""));
            Assert.False(File.Exists(path));

            // Invalid Base64 returns the exception's message
            string message = Assert.Throws<FormatException>(() => Convert.FromBase64String("not base64!")).Message;
            // The expected text comes from Convert.FromBase64String itself, so the test does not
            // depend on the runtime's wording.
            Assert.Equal(message, com.base64toArrayByte(path, "not base64!"));
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void Filetostringbase64ReadsTheFileOrReturnsTheError()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 72, 111, 108, 97 });
            // Four bytes encode as one full 3-byte group (4 characters) plus one leftover byte,
            // which takes 2 characters and two '=' pads.
            Assert.Equal("SG9sYQ==", com.filetostringbase64(path));
            File.Delete(path);

            // The file was just deleted, so the read fails and the failure comes back as text
            // instead of an exception.
            Assert.StartsWith("ERROR : ", com.filetostringbase64(path));
        }

        [Fact]
        public void GetChecksumIsUppercaseSha256()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("abc"));
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", com.GetChecksum(path));
            File.Delete(path);
        }
    }
}
