using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;

namespace WechatSourceCapture.Tests
{
    public class SourceUrlExtractorTests
    {
        private const string Stream = "https://pull.wxlive.example.com/live/12345_abcdef_or.flv?txTime=6A000000&txSecret=s";
        private const string Avatar = "https://wx.qlogo.cn/finderhead/near/0";
        private const string Page = "https://channels.weixin.qq.com/web/pages/live?id=42";

        [Fact]
        public void ExtractFromBytesFindsUrlsInEveryEncodingBestFirst()
        {
            byte[] bytes = Encoding.Unicode.GetBytes("rtmp://push.example.com/live/a_1\0")
                .Concat(Encoding.ASCII.GetBytes("src=\"https://cdn.example.com/live/a_1.m3u8\" https://example.com/watch?v=a.flv http://localhost/a.flv"))
                .Concat(Encoding.UTF8.GetBytes("{\"url\":\"https:\\/\\/pull.example.com\\/live\\/a_1.flv?x=1\\u0026vcodec=1\"}")).ToArray();

            List<string> urls = SourceUrlExtractor.ExtractFromBytes(bytes);

            Assert.Equal(new string[]
            {
                "https://pull.example.com/live/a_1.flv?x=1&vcodec=1",
                "https://cdn.example.com/live/a_1.m3u8",
                "rtmp://push.example.com/live/a_1"
            }, urls);
        }

        [Theory]
        [InlineData("https://a.example.com/s_1.m3u8?txTime=6A000000&txSecret=1", "https://a.example.com/s_1.flv?txTime=69000000&txSecret=1&vcodec=1")]
        [InlineData("https://a.example.com/s_1.m3u8", "https://a.example.com/s_1.flv?vcodec=2")]
        [InlineData("https://a.example.com/s_1.m3u8?vcodec=1", "https://a.example.com/s_1.flv")]
        [InlineData("https://a.example.com/s_1.flv", "https://a.example.com/s_1.m3u8")]
        [InlineData("https://a.example.com/s_1.m3u8?auth_key=1", "https://a.example.com/s_1.flv")]
        public void ExtractFromBytesPutsTheBetterUrlFirst(string better, string worse)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(worse + " " + better);

            Assert.Equal(new string[] { better, worse }, SourceUrlExtractor.ExtractFromBytes(bytes));
        }

        [Theory]
        [InlineData("https://a.example.com/live/12345_abcdef_or.flv?txTime=1", "https://b.example.com/live/12345_abcdef.m3u8", true)]
        [InlineData("https://a.example.com/live/12345_abcdef.flv", "https://a.example.com/live/12345_other.flv", false)]
        [InlineData("not a url", "not a url", false)]
        public void SameStreamComparesStreamIdentity(string first, string second, bool same)
        {
            Assert.Equal(same, SourceUrlExtractor.SameStream(first, second));
        }

        [Fact]
        public void ExtractMetadataFindsNameAvatarAndPageNearTheStream()
        {
            string text = "https://wx.qlogo.cn/finderhead/far/0 " + new string('x', 2000) + " "
                + Page + "张三的直播 " + Avatar + " " + Stream.Replace("/", "\\/");

            WechatSourceMetadata metadata = SourceUrlExtractor.ExtractMetadataFromBytes(Encoding.UTF8.GetBytes(text), Stream);

            Assert.Equal("张三", metadata.DisplayName);
            Assert.Equal(Avatar, metadata.AvatarUrl);
            Assert.Equal(Page, metadata.PageUrl);
        }

        [Theory]
        [InlineData("{\"nickname\":\"\\u674e\\u56db\"}", "李四")]
        [InlineData("{\"nickname\":\"12345678\"}", "")]
        [InlineData("{\"anchorName\":\"视频号\"}", "")]
        public void ExtractMetadataTakesTheNicknameFieldAndDropsPlaceholderNames(string json, string name)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(json + " " + Stream);

            Assert.Equal(name, SourceUrlExtractor.ExtractMetadataFromBytes(bytes, Stream).DisplayName);
        }

        [Fact]
        public void ExtractMetadataAnchorsOnTheKnownAvatarWhenTheStreamIsAbsent()
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Avatar + " {\"nickName\":\"王五\"}");
            string otherStream = "https://a.example.com/live/99999_zzz.flv";

            Assert.Equal("王五", SourceUrlExtractor.ExtractMetadataFromBytes(bytes, otherStream, Avatar).DisplayName);
            Assert.Equal("", SourceUrlExtractor.ExtractMetadataFromBytes(bytes, otherStream).DisplayName);
            Assert.Equal("", SourceUrlExtractor.ExtractMetadataFromBytes(new byte[0], Stream, Avatar).AvatarUrl);
            Assert.Equal("", SourceUrlExtractor.ExtractMetadataFromBytes(bytes, "not a url").AvatarUrl);
        }
    }
}
