using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Feedback;
using Licensing;
using Xunit;

/// <summary>
/// Tests in the "ui" collection run one after another, never in parallel.
/// </summary>
[Collection("ui")]
public class FeedbackFormTests
{
    [Fact]
    public void FeedbackGoesThroughTheRoutesAndShowsTheReturnedReference()
    {
        string directory = Path.Combine(Path.GetTempPath(), "feedback-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var images = new[] { Color.Red, Color.Blue }.Select((color, index) =>
        {
            string path = Path.Combine(directory, "shot" + index + ".png");
            using (var bitmap = new Bitmap(40, 30)) { using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color); bitmap.Save(path); }
            return path;
        }).ToArray();
        var routes = new List<string>();
        // Creating a feedback returns draft d1 with an upload token, and completing it returns the
        // reference to show. Other routes get an empty object.
        var handler = new Service(request =>
        {
            routes.Add(request.RequestUri.AbsolutePath);
            if (request.RequestUri.AbsolutePath == "/v2/feedback") return "{\"id\":\"d1\",\"upload_token\":\"t1\",\"uploaded\":[]}";
            return request.RequestUri.AbsolutePath.EndsWith("/complete") ? "{\"id\":\"FB-2026-0042\"}" : "{}";
        });
        string shown = null;
        OverlayTests.OnUiThread(() =>
        {
            using (var form = new FeedbackForm(directory, () => new FeedbackHttpClient(new ServiceEndpoint("https://feedback.test", false), handler), (title, message) => shown = title + "|" + message))
            {
                form.Show();
                form.AddImages(images);
                var tiles = OverlayTests.Find<AttachmentItem>(form).ToArray();
                Assert.Equal(2, tiles.Length);
                // Removing the second tile leaves one image, so only image1 is uploaded.
                tiles[1].Remove.PerformClick();
                Assert.Single(OverlayTests.Find<AttachmentItem>(form));

                var boxes = OverlayTests.Find<TextBox>(form).ToArray();
                boxes.Single(box => box.UseSystemPasswordChar).Text = "CODE-1234";
                var submit = OverlayTests.Find<Button>(form).Single(button => button.Text == "提交反馈");
                // Without a description the form shows a validation message and sends nothing.
                submit.PerformClick();
                Assert.Contains(OverlayTests.Find<Label>(form), label => label.Text == "请填写问题描述，最多 2000 个字。");
                Assert.Empty(routes);

                boxes.Single(box => box.Multiline).Text = "读取分享时卡住";
                submit.PerformClick();
                OverlayTests.Pump(() => shown != null);
                // ScrollToStatus() takes the form's first control as its page, so the overlay must not stay in front of it.
                Assert.Same(submit.Parent.Parent, form.Controls[0]);
            }
        });
        // Creation, the one image, the log and then completion, in that order.
        Assert.Equal(new[] { "/v2/feedback", "/v2/feedback/d1/attachments/image1", "/v2/feedback/d1/attachments/log", "/v2/feedback/d1/complete" }, routes);
        Assert.Equal("反馈已提交|反馈已提交\r\n反馈编号：FB-2026-0042", shown);
    }

    private sealed class Service : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, string> answer;
        internal Service(Func<HttpRequestMessage, string> answer) { this.answer = answer; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(request), Encoding.UTF8, "application/json") });
        }
    }
}
