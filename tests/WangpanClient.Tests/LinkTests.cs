using System;
using Feedback;
using Licensing;
using Xunit;

public class LinkTests
{
    [Fact]
    public void ShareLinkBecomesQueryWithCodeFromPastedText()
    {
        var request = MediaLinks.ParseVideoLink("链接：https://pan.baidu.com/s/1AbC-d_9 提取码: x7Q2 复制这段内容", "");
        Assert.Equal("https://pan.baidu.com/s/1AbC-d_9", request["url"]);
        Assert.Equal("x7Q2", request["pwd"]);
    }

    [Fact]
    public void VideoLinkKeepsOnlyThePage()
    {
        var request = MediaLinks.ParseVideoLink("https://www.bilibili.com/video/BV1xx411c7mD/?p=3&spm_id_from=a", "");
        Assert.Equal("https://www.bilibili.com/video/BV1xx411c7mD?p=3", request["url"]);
        Assert.Single(request);
    }

    [Theory]
    [InlineData("https://pan.baidu.com/s/1abc", "12345")]
    [InlineData("https://example.com/s/1abc", "")]
    public void BadLinkOrCodeIsRefused(string link, string code)
    {
        Assert.Throws<ArgumentException>(() => MediaLinks.ParseVideoLink(link, code));
    }
}
