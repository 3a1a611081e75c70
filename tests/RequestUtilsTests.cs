using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using TaltaTo.Stubs;
using TaltaTo.WinForms;
using Xunit;

namespace TaltaTo.WinForms.Tests
{
    /// <summary>
    /// RequestUtils against the stand-in server, started afresh for each test on a free port.
    /// </summary>
    public class RequestUtilsTests : IDisposable
    {
        private const string Mobile = "13800138000";
        private readonly StringWriter console = new StringWriter();
        private readonly Server server;

        public RequestUtilsTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Common.server_url = "http://127.0.0.1:" + port + "/";
            server = new Server(Common.server_url, console);
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>The code as a user reads it from the SMS gateway's stand-in.</summary>
        private string LastCode()
        {
            return Regex.Matches(console.ToString(), "SMS code for " + Mobile + @": (\d{6})").Cast<Match>().Last().Groups[1].Value;
        }

        private string Login()
        {
            RequestUtils.SendSmsCode(Mobile);
            return RequestUtils.SmsLogin(Mobile, LastCode()).Value<string>("access_token");
        }

        [Fact]
        public void SmsLoginGivesTokenAndUserInfoThatTheProfileRepeats()
        {
            JObject sent = RequestUtils.SendSmsCode(Mobile);
            Assert.True(sent.Value<bool>("success"));

            JObject login = RequestUtils.SmsLogin(Mobile, LastCode());
            string token = login.Value<string>("access_token");
            UserInfo info = login.Value<JObject>("user_info").ToObject<UserInfo>();
            Assert.Equal(login.Value<string>("user_id"), info.id);
            Assert.Equal(Mobile, info.mobile);

            UserInfo profile = RequestUtils.GetUserProfile(token).ToObject<UserInfo>();
            Assert.Equal(info.id, profile.id);
            Assert.Equal(info.credit, profile.credit);
        }

        [Fact]
        public void WrongOrUsedCodeUnknownTokenAndBadMobileFail()
        {
            Assert.Null(RequestUtils.SendSmsCode("1380013800"));
            RequestUtils.SendSmsCode(Mobile);
            string code = LastCode();
            Assert.Null(RequestUtils.SmsLogin(Mobile, code == "000000" ? "111111" : "000000"));
            Assert.NotNull(RequestUtils.SmsLogin(Mobile, code));
            Assert.Null(RequestUtils.SmsLogin(Mobile, code));
            Assert.Null(RequestUtils.GetUserProfile("unknown"));
            Assert.Null(RequestUtils.ListArtworksByTaskID("task-finished", "unknown"));
            Assert.Null(RequestUtils.ListArtworksByTaskID("no-such-task", Login()));
        }

        [Fact]
        public void RunningTaskGainsPicturesUntilFinished()
        {
            string token = Login();
            int rendered = -1;
            string status = "RUNNING";
            for (int poll = 0; poll < 10 && status == "RUNNING"; poll++)
            {
                JArray artworks = RequestUtils.ListArtworksByTaskID("task-running", token);
                int now = artworks.Count(a => !string.IsNullOrEmpty((string)a["img_url"]));
                status = (string)artworks[0]["task"]["status"];
                Assert.True(now > rendered || (status == "FINISHED" && now == artworks.Count));
                rendered = now;
            }
            Assert.Equal("FINISHED", status);
            Assert.Equal(4, rendered);
        }

        [Fact]
        public void DeletedArtworkIsGoneFromTheNextList()
        {
            string token = Login();
            Assert.True(RequestUtils.DeleteArtwork("art-f2", token));
            JArray artworks = RequestUtils.ListArtworksByTaskID("task-finished", token);
            Assert.Equal(new[] { "art-f1", "art-f3", "art-f4" }, artworks.Select(a => (string)a["id"]));
            Assert.False(RequestUtils.DeleteArtwork("art-f2", token));
        }

        [Fact]
        public void BitmapOfImgUrlHasThePlaceholdersSize()
        {
            JArray artworks = RequestUtils.ListArtworksByTaskID("task-finished", Login());
            using (System.Drawing.Bitmap portrait = RequestUtils.GetBitmapFromUrl((string)artworks[0]["img_url"]))
            {
                Assert.Equal(512, portrait.Width);
                Assert.Equal(768, portrait.Height);
            }
            Assert.Null(RequestUtils.GetBitmapFromUrl(Common.server_url + "images/missing.png"));
        }

        [Fact]
        public void WithNoServerCallsGiveNull()
        {
            string token = Login();
            server.Stop();
            Assert.Null(RequestUtils.SendSmsCode(Mobile));
            Assert.Null(RequestUtils.GetUserProfile(token));
            Assert.Null(RequestUtils.ListArtworksByTaskID("task-finished", token));
            Assert.False(RequestUtils.DeleteArtwork("art-f1", token));
            Assert.Null(RequestUtils.GetBitmapFromUrl(Common.server_url + "images/cover.png"));
        }
    }
}
