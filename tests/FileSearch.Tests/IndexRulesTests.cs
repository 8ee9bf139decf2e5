/*
 * Checks two rules of the index types: how Path.ParseFilesystem splits a path string, and that an
 * EntryIndexer changes nothing for a path it does not hold.
 */
using System;
using Xunit;

namespace FileSearch.Tests
{
    public class IndexRulesTests
    {
        [Fact]
        public void ParseFilesystemSplitsOnEitherSeparator()
        {
            string lastElement;
            Path path = Path.ParseFilesystem(@"c:\foo/bar\baz.txt", out lastElement);
            Assert.Equal(new string[] { "c:", "foo", "bar" }, new string[] { path[0], path[1], path[2] });
            Assert.Equal(3, path.Count);
            Assert.Equal("baz.txt", lastElement);
            // The leading and trailing separators add no empty elements, which leaves tmp and foo.
            path = Path.ParseFilesystem("/tmp/foo/", false);
            Assert.Equal(2, path.Count);
            Assert.Equal("foo", path[1]);
        }

        [Fact]
        public void AddAndRemoveUnderMissingPathChangeNothing()
        {
            EntryIndexer indexer = new EntryIndexer();
            Path missing = new Path(new string[] { "nodrive", "foo" });
            EntryInfo[] infos = { new EntryInfo(EntryInfo.Type.file, "a.txt", false) };
            Assert.False(indexer.Add(missing, infos));
            Assert.False(indexer.Remove(missing, "a.txt"));
            // A new indexer is expected to report 1, so an unchanged count of 1 shows that neither
            // call had any effect.
            Assert.Equal(1, indexer.EntryCount);
        }
    }
}
