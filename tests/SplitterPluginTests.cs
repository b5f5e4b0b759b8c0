/*
 * Tests the splitter plugin and its contracts by encoding text as code page 1251 and feeding the
 * bytes to Translate in fixed-size chunks. Pairs are collected across chunks, so a marker cut
 * between two calls must still be found. Errors are gathered from OnPosError. Other tests drive
 * BlockSplitter directly through AddBytes and OnDataReady, and check the argument rules of the
 * event-args constructors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using ForwardContracts;
using Xunit;

namespace Tests
{
    public class SplitterPluginTests
    {
        static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

        /// <summary>
        /// Each call to Translate gets a new list by ref and must report 0; for example 10 bytes at
        /// chunk 7 go in as 7 then 3 bytes.
        /// </summary>
        static List<KeyValuePair<string, object>> feed(IPosPlugin plugin, string text, int chunk)
        {
            var result = new List<KeyValuePair<string, object>>();
            byte[] bytes = Cp1251.GetBytes(text);
            for (int i = 0; i < bytes.Length; i += chunk)
            {
                byte[] part = new byte[Math.Min(chunk, bytes.Length - i)];
                Array.Copy(bytes, i, part, 0, part.Length);
                var list = new List<KeyValuePair<string, object>>();
                Assert.Equal(0, plugin.Translate(part, ref list).Result());
                result.AddRange(list);
            }
            return result;
        }

        [Fact]
        public void Translate_SplitsChunkedCp1251StreamIntoStationDocuments()
        {
            var plugin = new global::SplitterPlugin.Plugin.SplitterPlugin();
            var errors = new List<Exception>();
            plugin.OnPosError += (s, e) => errors.Add(e.Data);

            // Chunk size 7 cuts the markers across calls, the leading "noise" lies outside any
            // block, and each Cyrillic letter is one byte in code page 1251.
            var result = feed(plugin,
                "noise<TransactionBlock><StationNumber>1</StationNumber><Item>Молоко</Item></TransactionBlock>" +
                "<TransactionBlock><StationNumber>2</StationNumber><Item>Хлеб</Item></TransactionBlock>", 7);

            Assert.Empty(errors);
            Assert.Equal(2, result.Count);
            // The key is the StationNumber text, and the value is an XmlDocument rooted at
            // TransactionBlock.
            Assert.Equal("1", result[0].Key);
            Assert.Equal("Молоко", ((XmlDocument)result[0].Value).SelectSingleNode("/TransactionBlock/Item").InnerText);
            Assert.Equal("2", result[1].Key);
            Assert.Equal("Хлеб", ((XmlDocument)result[1].Value).SelectSingleNode("/TransactionBlock/Item").InnerText);
        }

        [Fact]
        public void Translate_MalformedBlockRaisesPosErrorAndAddsNothing()
        {
            var plugin = new global::SplitterPlugin.Plugin.SplitterPlugin();
            var errors = new List<Exception>();
            plugin.OnPosError += (s, e) => errors.Add(e.Data);

            // The closing tag </Station> does not match its opening tag, so parsing the completed
            // block fails.
            var result = feed(plugin, "<TransactionBlock><StationNumber>1</Station></TransactionBlock>", 100);

            Assert.Empty(result);
            Assert.Single(errors);
            // The parse failure arrives only through OnPosError, as an XmlException, and no pair
            // is returned.
            Assert.IsAssignableFrom<XmlException>(errors[0]);
        }

        [Fact]
        public void Splitter_BlockRules()
        {
            // The same instance is reused for the following feeds, so any state left by one feed
            // reaches the next.
            var plugin = new global::SplitterPlugin.Plugin.SplitterPlugin();

            // A start marker inside an open block starts it again.
            var restarted = feed(plugin, "<TransactionBlock><StationNumber>1</StationNumber>" +
                "<TransactionBlock><StationNumber>3</StationNumber></TransactionBlock>", 5);
            Assert.Single(restarted);
            // Content of the first, unfinished block is discarded, and only station 3 comes out.
            Assert.Equal("3", restarted[0].Key);

            // An end marker with no block open yields nothing.
            Assert.Empty(feed(plugin, "</TransactionBlock>", 100));
            // A new instance checks the same rule with no state left over from earlier feeds.
            Assert.Empty(feed(new global::SplitterPlugin.Plugin.SplitterPlugin(), "</TransactionBlock>", 100));

            // A block without StationNumber is dropped.
            Assert.Empty(feed(plugin, "<TransactionBlock><Item>1</Item></TransactionBlock>", 100));
        }

        [Fact]
        public void Splitter_OneByteAndSelfOverlappingMarkers()
        {
            var blocks = new List<string>();
            // Blocks are emitted with both markers included, and the "x" before the start marker
            // is dropped.
            var oneByte = new ForwardCommon.StreamProcessor.BlockSplitter(Cp1251.GetBytes("["), Cp1251.GetBytes("]"));
            oneByte.OnDataReady += (s, e) => blocks.Add(Cp1251.GetString(e.Data));
            oneByte.AddBytes(Cp1251.GetBytes("x[a]"));
            Assert.Equal(new[] { "[a]" }, blocks);

            // "ab" after a full "aab" is no second start marker.
            blocks.Clear();
            var overlapping = new ForwardCommon.StreamProcessor.BlockSplitter(Cp1251.GetBytes("aab"), Cp1251.GetBytes("."));
            overlapping.OnDataReady += (s, e) => blocks.Add(Cp1251.GetString(e.Data));
            overlapping.AddBytes(Cp1251.GetBytes("aababx."));
            // The whole input becomes one block, ending at the first ".".
            Assert.Equal(new[] { "aababx." }, blocks);
        }

        [Fact]
        public void Contracts_RefuseEmptyPayloads()
        {
            // An empty key is refused with the same ArgumentNullException as a null one.
            Assert.Throws<ArgumentNullException>(() => new DataReadyEventArgs("", new XmlDocument()));
            Assert.Throws<ArgumentNullException>(() => new DataReadyEventArgs("k", (XmlDocument)null));
            Assert.Throws<ArgumentNullException>(() => new DataReadyEventArgs(null, "text"));
            // An empty text payload counts as missing.
            Assert.Throws<ArgumentNullException>(() => new DataReadyEventArgs("k", ""));
            Assert.Throws<ArgumentNullException>(() => new ResponseEventArgs(null));
            // ResponseEventArgs accepts an empty array and refuses only null.
            Assert.Empty(new ResponseEventArgs(new byte[0]).Data);
        }
    }
}
