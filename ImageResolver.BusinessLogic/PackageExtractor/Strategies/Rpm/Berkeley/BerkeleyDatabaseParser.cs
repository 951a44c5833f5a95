/*
 * Reads a Berkeley DB hash database from a byte array and returns the raw values stored on
 * overflow pages. GetHashDbValues checks the metadata page and page size, then scans every hash
 * page for index entries. For each overflow-type entry it follows the chain of overflow pages
 * through GetHashValueContent, which joins the pieces into one buffer. Bounds, page-size,
 * entry-count and loop checks throw RpmParserException. Every exception is caught at the top,
 * logged, and turned into null, which is also the result when no value is found.
 */
using ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm.Berkeley.Types;
using Peldera.Logging.Abstractions.Interfaces;

namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm.Berkeley;

/// <summary>
/// Parses Berkeley DB databases.
/// </summary>
public class BerkeleyDatabaseParser : IBerkeleyDatabaseParser
{
    private const byte HashMetadataPageType = 8;
    private const byte HashPageType = 13;
    private const byte OverflowValueType = 3;

    /// <summary>
    /// Only powers of two from 512 to 65536 bytes are accepted.
    /// </summary>
    private static readonly uint[] ValidPageSizes = [512, 1024, 2048, 4096, 8192, 16384, 32768, 65536];

    private readonly IExtendedLogger _logger;

    public BerkeleyDatabaseParser(IExtendedLogger logger) => _logger = logger;

    public List<byte[]>? GetHashDbValues(byte[] dbData)
    {
        try
        {
            ValidateBerkeleyDbMetadata(dbData);

            var pageSizeBytes = dbData.ReadUInt32Le(20);
            ValidatePageSize(pageSizeBytes);

            var pagesCount = dbData.ReadUInt32Le(32);

            List<byte[]> extractedValues = [];
            // Page 0 holds the metadata, so scanning starts at page 1 and runs up to pagesCount
            // inclusive. An int multiplied by a uint is computed as long, so with 4096-byte pages
            // page 3 spans 12288 to 16384 without 32-bit overflow.
            for (var i = 1; i <= pagesCount; i++)
            {
                var pageStartOffset = i * pageSizeBytes;
                var pageEndOffset = pageStartOffset + pageSizeBytes;
                if (pageEndOffset > dbData.Length)
                {
                    throw new RpmParserException($"Page {i} exceeds the database size: {dbData.Length}");
                }

                // Byte 25 of each page holds its type, and pages that are not hash pages are
                // skipped without being copied.
                if (dbData[pageStartOffset + 25] != HashPageType)
                {
                    continue;
                }

                var page = dbData.GetData(pageStartOffset, pageEndOffset);
                var numberOfEntries = page.ReadUint16Le(20);
                var offsets = GetHashIndexValues(page, numberOfEntries);
                for (var j = 0; j < offsets.Length; j++)
                {
                    // An entry's type byte, its next-page number at +4 and its length at +8 must
                    // all lie inside the page, which is why the limit is offset + 12. Negative
                    // offsets come from index values above 32767 read as signed.
                    if (offsets[j] < 0 || offsets[j] + 12 > page.Length)
                    {
                        throw new RpmParserException($"Invalid entry offset: {offsets[j]}, page number: {i}");
                    }

                    // Only overflow entries are collected; other entry types are skipped.
                    if (page[offsets[j]] != OverflowValueType)
                    {
                        continue;
                    }

                    var values = GetHashValueContent(dbData, page, offsets[j], pageSizeBytes);
                    extractedValues.Add(values);
                }
            }

            // Callers get null both for a database with no overflow values and for any failure.
            return extractedValues.Any() ? extractedValues : null;
        }
        catch (RpmParserException e)
        {
            _logger.Info("Failed to extract packages for RPM Berkeley DB", e);
            return null;
        }
        catch (Exception e)
        {
            _logger.Error("Failed to extract packages for RPM", e);
            return null;
        }
    }

    private static byte[] GetHashValueContent(byte[] dbData, byte[] page, long pageStartOffset, long pageSizeBytes)
    {
        var pageType = page[pageStartOffset];
        if (pageType != OverflowValueType)
        {
            throw new RpmParserException($"Unsupported page type: {pageType}");
        }

        // Both fields are read relative to the entry's position inside the hash page: the first
        // overflow page number at +4 and the value's full length at +8.
        var nextPageNumber = page.ReadUInt32Le(pageStartOffset + 4);
        var totalDataLength = page.ReadUInt32Le(pageStartOffset + 8);
        // The declared length is capped by the file size before the buffer is allocated.
        if (totalDataLength > dbData.Length)
        {
            throw new RpmParserException($"Invalid value length: {totalDataLength}");
        }

        var totalData = new byte[totalDataLength];
        var offset = 0;
        var currentPageNumber = nextPageNumber;
        // Remembers every page number followed, so a chain that points back to a visited page
        // throws instead of looping forever.
        var visitedPages = new HashSet<uint>();

        // Page number 0 ends the chain. If the entry's first page number is already 0, the loop
        // never runs and the buffer stays zero-filled.
        while (currentPageNumber != 0)
        {
            if (!visitedPages.Add(currentPageNumber))
            {
                throw new RpmParserException($"Overflow page chain loops at page: {currentPageNumber}");
            }

            var currentPageStartOffset = pageSizeBytes * currentPageNumber;
            var currentPageEndOffset = currentPageStartOffset + pageSizeBytes;
            if (currentPageEndOffset > dbData.Length)
            {
                throw new RpmParserException($"Overflow page {currentPageNumber} exceeds the database size: {dbData.Length}");
            }

            var currentPage = dbData.GetData(currentPageStartOffset, currentPageEndOffset);

            // Within an overflow page, the next page number sits at offset 16 and a filled-bytes
            // count at 22; data begins at 26.
            currentPageNumber = currentPage.ReadUInt32Le(16);
            var bytesFilled = currentPage.ReadUint16Le(22);
            // Earlier pages in the chain contribute everything from offset 26 to the page end;
            // only the last page is cut using the filled-bytes field.
            var currentData = currentPageNumber == 0 ? currentPage.GetData(26, bytesFilled) : currentPage.GetData(26, currentPage.Length);

            var destinationIndex = offset;
            // The long cast keeps the sum from overflowing int. Data beyond the declared length
            // throws instead of being written past the buffer.
            if ((long)destinationIndex + currentData.Length > totalData.Length)
            {
                throw new RpmParserException($"Overflow data exceeds the declared value length: {totalDataLength}");
            }

            currentData.CopyTo(totalData, destinationIndex);
            offset += currentData.Length;
        }

        return totalData;
    }

    private static int[] GetHashIndexValues(byte[] dbPage, uint numberOfEntries)
    {
        // Index entries come in pairs, so an odd count is rejected; the page number read at offset
        // 8 appears only in the message.
        if (numberOfEntries % 2 != 0)
        {
            var pageNumberOfThePage = dbPage.ReadUInt32Le(8);
            throw new RpmParserException($"The number of entires must be a multiple of 2. Number of entries: {numberOfEntries}, page number: {pageNumberOfThePage}");
        }

        List<int> offsets = [];

        // Each index entry is two bytes, so N entries take up 2N bytes starting at offset 26.
        var arrayLength = numberOfEntries * 2;
        var value = dbPage.GetData(26, 26 + arrayLength);
        var packageOffset = 4;
        for (var i = 0; i < arrayLength; i++)
        {
            // (i - 2) % 4 is 0 at i = 2, 6, 10 and so on, which picks the second 16-bit index of
            // each pair. For example, 4 entries span 8 bytes and give offsets read at 2 and 6.
            var modulo = (i - 2) % packageOffset;
            if (modulo == 0)
            {
                var val = value.ReadInt16Le(i);
                offsets.Add(val);
            }
        }

        return offsets.ToArray();
    }

    /// <summary>
    /// The magic number at offset 12 must equal MagicNumberType.DbHash, and the page type at 25
    /// must be the hash metadata type. Byte 24 must be 0, since encrypted files are rejected, and
    /// the entry count at 88 may not exceed 50000.
    /// </summary>
    private static void ValidateBerkeleyDbMetadata(byte[] data)
    {
        var magicNumber = data.ReadUInt32Le(12);
        if (magicNumber != Convert.ToUInt32(MagicNumberType.DbHash))
        {
            throw new RpmParserException($"Unexpected database magic number: {magicNumber}");
        }

        var pageType = data[25];
        if (pageType != HashMetadataPageType)
        {
            throw new RpmParserException($"Unexpected page type: {pageType}");
        }

        var isEncrypted = data[24];
        if (isEncrypted != 0)
        {
            throw new RpmParserException($"Encrypted databases are not supported: {isEncrypted}");
        }

        var numberOfEntries = data.ReadUInt32Le(88);
        if (numberOfEntries > 50000)
        {
            throw new RpmParserException($"Invalid number of entries in the database: {numberOfEntries}");
        }
    }

    private static void ValidatePageSize(uint pageSize)
    {
        if (ValidPageSizes.Contains(pageSize))
        {
            return;
        }

        throw new RpmParserException($"Invalid page size: {pageSize}");
    }
}
