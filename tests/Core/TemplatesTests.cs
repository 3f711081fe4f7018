/*
 * Checks that the InvoiceSystemSubiektPatterns helpers fill a row dictionary in place and return
 * that same dictionary. Supplied keys keep their values, even null ones, and extra keys stay. Each
 * missing pattern column is added with the pattern's default.
 */
using QuadaTra;
using System.Collections.Generic;
using Xunit;

namespace Tests.Core
{
    public class TemplatesTests
    {
        [Fact]
        public void TemplatesFillOnlyTheMissingColumns()
        {
            var values = new Dictionary<string, object> { { "dok_Id", 5 }, { "dok_MagId", null }, { "dodatkowa", "x" } };
            var row = InvoiceSystemSubiektPatterns.GetDokDokument(values);

            Assert.Same(values, row);
            Assert.Equal(5, row["dok_Id"]);
            Assert.Null(row["dok_MagId"]);
            Assert.Equal("x", row["dodatkowa"]);
            Assert.Equal(InvoiceSystemSubiektPatterns.PATTERN_DOK_DOKUMENT["dok_WartBrutto"], row["dok_WartBrutto"]);
            // Only dodatkowa is outside the pattern, so the count is the pattern's size plus one;
            // dok_Id and dok_MagId are pattern keys.
            Assert.Equal(InvoiceSystemSubiektPatterns.PATTERN_DOK_DOKUMENT.Count + 1, row.Count);
            // Even an empty input gets the full set of contractor pattern columns.
            Assert.True(InvoiceSystemSubiektPatterns.GetKhKontrahent(new Dictionary<string, object>()).Count > 10);
        }
    }
}
