using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using EldeTia.Common.Logging;

using Microsoft.Extensions.Logging;

namespace EldeTia.Client.Extensions;

public static class AssemblyExtensions
{
    private static readonly ILogger _logger
                    = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Throws when the assembly has no file location, such as one loaded from bytes, because the
    /// location is null or empty.
    /// </summary>
    public static DateTime GetBuildDate(
        this Assembly assembly)
    {
        return GetLinkerTimestamp(assembly.Location);
    }

    private static DateTime GetLinkerTimestamp(
        string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileName);

        // Sized to the larger of the COFF header and a 4-byte offset, so the same buffer serves
        // both reads.
        var headerBytes = new byte[
            Math.Max(
                Marshal.SizeOf<ImageFileHeader>(),
                sizeof(uint))];
        using (var fileStream
                = new FileStream(
                    fileName,
                    FileMode.Open,
                    FileAccess.Read))
        {
            // Offset 0x3C of a PE file holds the 4-byte position of the "PE\0\0" signature.
            fileStream.Position = 0x3C;
            fileStream.ReadExactly(
                buffer: headerBytes,
                offset: 0,
                count: sizeof(uint));
            // Jumps to the signature; the file header follows directly after it.
            fileStream.Position = BitConverter.ToUInt32(
                headerBytes, 0);

            // Reads past the 4-byte signature so the next read starts at the file header.
            fileStream.ReadExactly(
                buffer: headerBytes,
                offset: 0,
                count: sizeof(uint));
            // ReadExactly throws on a file too short to hold a full header.
            fileStream.ReadExactly(
                buffer: headerBytes,
                offset: 0,
                count: headerBytes.Length);
        }

        // Pinned so the marshaller reads from a fixed address while copying into the struct.
        var headerHandle = GCHandle.Alloc(
            headerBytes, GCHandleType.Pinned);
        try
        {
            var imageFileHeader =
                Marshal.PtrToStructure<ImageFileHeader>(
                            headerHandle.AddrOfPinnedObject());

            DateTime epochUtc = new(
                1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            TimeSpan timestampOffset
                = TimeSpan.FromSeconds(
                        imageFileHeader.TimeDateStamp);
            // Example: a TimeDateStamp of 86400 is 1970-01-02 00:00 UTC, then shifted to local
            // time.
            var localTime = TimeZoneInfo.ConvertTimeFromUtc(
                            epochUtc.Add(timestampOffset),
                            TimeZoneInfo.Local);
            // Compiling with deterministic mode (default in
            // the context of Roslyn or dotnet CLI) causes the
            // TimeDataStamp to contain a bogus value, e.g. 0xffffffff
            // as the takeaway is the build is repeatable
            // bit-by-bit. One can enable the linker timestamp if
            // wished by setting Deterministic to False in the project
            // file or using the command line argument /p:Deterministic=False to
            // dotnet build.
            //
            // When the linker timestamp is malformed, e.g. out of
            // range, time conversion quietly fails and returns
            // epochUtc + timestampOffset, e.g. 1/1/1970 00:00. So we
            // need to use another method of retrieving build date in
            // this case.
            //
            // For further details - see: https://github.com/dotnet/roslyn/issues/34140
            // and https://github.com/dotnet/roslyn/issues/3082
            if (localTime > DateTime.Now.AddDays(1))
            {
                // Anything more than a day ahead is treated as unusable; the result then becomes
                // the current time.
                _logger.LogWarning(
                    "Determined '{localTime}' as linker timestamp which is in the future. This app is probably compiled by Roslyn (.NET Core) in deterministic mode. If the linker timestamp is required, set <Deterministic>False</Deterministic> in the project file. For now falling back to DateTime.Now",
                    localTime);
                localTime = DateTime.Now;
            }

            return localTime;
        }
        finally
        {
            // Released in finally so the pin never outlives the header conversion.
            headerHandle.Free();
        }
    }

    /// <summary>
    /// Describes physical layout and properties of the file header,
    /// which is compatible with the COFF format in Portable Executable (PE) files.
    /// </summary>
    /// <remarks>
    /// NB: The timestamp indicates seconds elapsed since UTC 1 January 1970
    /// (00:00 1/1/1970 in UTC).
    /// </remarks>
    private struct ImageFileHeader
    {
        /// <summary>
        /// Field order and sizes must match the COFF header layout on disk, since it is filled by
        /// raw marshalling.
        /// </summary>
        public ushort Machine;
        public ushort NumberOfSections;
        public uint TimeDateStamp;
        public uint PointerToSymbolTable;
        public uint NumberOfSymbols;
        public ushort SizeOfOptionalHeader;
        public ushort Characteristics;
    };
}
