/*
 * Reads and writes whole text files, using UTF-8 when no encoding is given.
 */
using System;
using System.Text;
using System.IO;

#pragma warning disable 1998 // async lacks await

namespace util
{
public static class file
{
    public static string read(string file, Encoding encoding)
    {
        string data = null;
        // Any read failure, such as a missing file, yields null; write lets its exceptions
        // through.
        try { data = File.ReadAllText(file, encoding ?? Encoding.UTF8); }
        catch {}
        return data;
    }

    public static void write(string file, string data, Encoding encoding)
    {
        File.WriteAllText(file, data, encoding ?? Encoding.UTF8);
    }
}
} // ns
