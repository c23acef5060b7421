/*
 * Calls single helpers directly, without starting the program or a server, and checks how each
 * treats edge input.
 */
using System;
using System.IO;
using MongoDB.Bson;
using Xunit;

namespace LanmeVel.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ToIsReadAsArrayOrSingleStringAndMissingIsEmpty()
        {
            BsonDocument doc = BsonDocument.Parse("{ many: ['a@x', 'b@x'], one: 'c@x' }");
            Assert.Equal(new[] { "a@x", "b@x" }, MongoTools.BsonStringArrayToList(doc, "many"));
            Assert.Equal(new[] { "c@x" }, MongoTools.BsonStringArrayToList(doc, "one"));
            // A key that is absent yields an empty list, not null or an error.
            Assert.Empty(MongoTools.BsonStringArrayToList(doc, "to"));
        }

        [Fact]
        public void InputVariableErrorNamesTheVariable()
        {
            Exception e = Assert.Throws<Exception>(() => new InputVariable(BsonDocument.Parse("{ variable: 'YEAR', prompt: 'Year' }")));
            // An input variable without a default throws, and the message names the variable.
            Assert.Contains("on InputVariable 'YEAR'", e.Message);
        }

        [Fact]
        public void PrettyPrintReturnsTextThatIsNotJsonUnchanged()
        {
            // Text that fails to parse as JSON is returned unchanged.
            Assert.Equal("[not json", Tools.PrettyPrint("[not json"));
            Assert.Equal("plain text", Tools.PrettyPrint("plain text"));
        }

        [Fact]
        public void ScanDirectoryMatchesTheExtensionInAnyCaseAndSkipsOthers()
        {
            String dir = Directory.CreateTempSubdirectory("lanmevel").FullName;
            try
            {
                File.WriteAllText(Path.Combine(dir, "notes.csv"), "");
                // No file with the extension gives null; the uppercase "XLSX" still matches
                // book.xlsx, and the full path is returned.
                Assert.Null(ScanningFolder.ScanDirectory(dir, "XLSX"));
                File.WriteAllText(Path.Combine(dir, "book.xlsx"), "");
                Assert.Equal(Path.Combine(dir, "book.xlsx"), ScanningFolder.ScanDirectory(dir, "XLSX"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
