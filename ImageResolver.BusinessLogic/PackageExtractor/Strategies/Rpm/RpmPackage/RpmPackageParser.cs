/*
 * Decodes one RPM header blob into a PackageInfo. HeaderImport reads the big-endian record count
 * and data size, then reads the 16-byte index records, dropping listed tags. RegionSwab slices
 * each record's bytes out of the data store, and ParsePackageInfo reads the name, version,
 * release, arch, epoch and size from those slices. Structural or type errors throw
 * RpmParserException.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm.RpmPackage
{
    public class RpmPackageParser
    {
        /// <summary>
        /// Records with these tags are dropped in HeaderImport before any data is sliced for them.
        /// </summary>
        static readonly int[] PrivateRpmTags = new int[]
        {
            61,
            62,
            63,
            64,
            100,
            256
        };

        public static PackageInfo GetPackageInfo(byte[] data)
        {
            var rawEntries = HeaderImport(data);
            var packageInfo = ParsePackageInfo(rawEntries);

            return packageInfo;
        }

        private static PackageInfo ParsePackageInfo(IndexEntry[] indexEntries)
        {
            PackageInfo packageInfo = new PackageInfo();

            foreach (var entry in indexEntries)
            {
                // A tag seen twice overwrites the value read earlier.
                switch (entry.Info.Tag)
                {
                    case 1000: // RPMTAG_NAME
                        if (entry.Info.Type != 6) // RPM_STRING_TYPE
                            throw new RpmParserException("Unexpected type for name tag: " + entry.Info.Type);
                        packageInfo.Name = ExtractString(entry.Data);
                        break;
                    case 1001: // RPMTAG_VERSION
                        if (entry.Info.Type != 6) // RPM_STRING_TYPE
                            throw new RpmParserException("Unexpected type for version tag: " + entry.Info.Type);
                        packageInfo.Version = ExtractString(entry.Data);
                        break;

                    case 1002: // RPMTAG_RELEASE
                        if (entry.Info.Type != 6) // RPM_STRING_TYPE
                            throw new RpmParserException("Unexpected type for release tag: " + entry.Info.Type);
                        packageInfo.Release = ExtractString(entry.Data);
                        break;
                    case 1022: // RPMTAG_ARCH
                        if (entry.Info.Type != 6) // RPM_STRING_TYPE
                            throw new RpmParserException("Unexpected type for arch tag: " + entry.Info.Type);
                        packageInfo.Arch = ExtractString(entry.Data);
                        break;
                    case 1003: //RPMTAG_EPOCH - packages newer then centos 5 support it
                        if (entry.Info.Type != 4) // RPM_INT32_TYPE
                            throw new RpmParserException("Unexpected type for epoch tag: " + entry.Info.Type);
                        // Epoch and size come from the first four bytes of the slice. A slice
                        // shorter than four bytes makes Array.Copy throw, and the caller counts
                        // that package as skipped.
                        packageInfo.Epoch = entry.Data.ReadInt32Be(0);
                        break;
                    case 1009: // RPMTAG_SIZE - SIZE
                        if (entry.Info.Type != 4 ) // RPM_INT32_TYPE
                            throw new RpmParserException("Unexpected type for size tag: " + entry.Info.Type);
                        packageInfo.Size = entry.Data.ReadInt32Be(0);
                        break;
                    default:
                        continue; // Skip other tags
                }
            }

            // Arch and epoch are optional; name, version, release and size must all be present, or
            // the result is null.
            return IsPackageInfo(packageInfo) ? packageInfo : null;
        }

        private static IndexEntry[] HeaderImport(byte[] data)
        {
            // Blobs shorter than eight bytes throw here from Array.Copy. The count check rejects
            // zero, negative and oversized counts before any sizes are derived from them.
            int indexLength = data.ReadInt32Be(0);
            int dataLength = data.ReadInt32Be(4);
            if (indexLength <= 0 || indexLength > 50000)
            {
                throw new RpmParserException($"Invalid index length: {indexLength}");
            }

            var entryInfos = new List<EntryInfo>();
            // Index records start at byte 8 and the data store follows them: with 3 records the
            // index spans bytes 8 to 56 and the data starts at 56. If the blob is too short,
            // GetData returns an empty array, no records are read and the result ends up null for
            // lack of a name.
            var dataStart = 8 + indexLength * Consts.EntryInfroSize;
            var indexData = data.GetData(8, dataStart);

            for (var i = 0; i < indexLength; i++)
            {
                var offset = i * Consts.EntryInfroSize;
                if (offset + Consts.EntryInfroSize <= indexData.Length)
                {
                    var entryData = indexData.GetData(offset, offset + Consts.EntryInfroSize);
                    if (entryData.Length >= Consts.EntryInfroSize)
                    {
                        var entryInfo = new EntryInfo
                        {
                            Tag = entryData.ReadInt32Be(0),
                            Type = entryData.ReadUInt32Be(4),
                            Offset = entryData.ReadInt32Be(8),
                            Count = entryData.ReadUInt32Be(12)
                        };

                        if (!PrivateRpmTags.Contains(entryInfo.Tag))
                        {
                            entryInfos.Add(entryInfo);
                        }
                    }
                }
            }

            // Process and extract data based on entry info
            var indexEntries = RegionSwab(data, entryInfos, dataStart, dataLength);

            return indexEntries;
        }

        private static IndexEntry[] RegionSwab(byte[] data, List<EntryInfo> entryInfos, int dataStart, int dataLength)
        {
            var indexEntries = new IndexEntry[entryInfos.Count];
            for (var i = 0; i < entryInfos.Count; i++)
            {
                EntryInfo info = entryInfos[i];
                // Each slice runs to the next kept record's offset, or to the data length for the
                // last record, so offsets must ascend. For example, offsets 0, 12 and 20 with data
                // length 40 give lengths 12, 8 and 20. A slice may also take in a dropped tag's
                // bytes, which the readers ignore because they use only a leading string or the
                // first four bytes.
                int nextOffset = (i < entryInfos.Count - 1) ? entryInfos[i + 1].Offset : dataLength;
                int length = nextOffset - info.Offset;

                int dataOffset = dataStart + info.Offset;
                int dataEndOffset = dataOffset + length;

                // Extract the relevant chunk of data
                var entry = new IndexEntry
                {
                    Info = info,
                    Data = data.GetData(dataOffset, dataEndOffset), // Copy the data
                    Length = length
                };

                indexEntries[i] = entry;
            }

            return indexEntries;
        }

        private static string ExtractString(byte[] data)
        {
            // An empty slice has no terminator, so length becomes -1 and GetData returns an empty
            // array, giving an empty string. A non-empty slice with no zero byte loses its last
            // byte.
            int length = Array.IndexOf(data, (byte)0); // Stop at the null terminator
            if (length < 0)
                length = data.Length - 1;
            return System.Text.Encoding.UTF8.GetString(data.GetData(0, length));
        }

        // Checks for correct data in returned package
        private static bool IsPackageInfo(PackageInfo packageInfo)
            => !string.IsNullOrEmpty(packageInfo.Name) && !string.IsNullOrEmpty(packageInfo.Version) &&
               !string.IsNullOrEmpty(packageInfo.Release) && packageInfo.Size != null;
    }
}
