// The side panel's part, in short: hosts the controls against the back-end at Common.server_url.
using Newtonsoft.Json.Linq;
using Rhino;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TaltaTo.WinForms;

namespace TaltaTo.Example
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string[] taskIds = args.Length > 0 ? args : new[] { "task-finished", "task-running", "task-failed" };
            LoginScreen login = new LoginScreen();
            TextBlock user = new TextBlock();
            ScenePanel scene = new ScenePanel { Width = 240, Height = 200, HorizontalAlignment = HorizontalAlignment.Left };
            JObject config = JObject.Parse(@"{""enabled"": true, ""rhino_enabled"": true, ""name"": ""客厅—living—现代简约"",
                ""default_prompt"": ""现代简约客厅"", ""render_mode_application_scene"": ""interior"",
                ""render_modes_config"": [{""mode"": ""default""}], ""render_style_value"": [""现代"", ""简约""]}");
            config["cover_image"] = Common.server_url + "images/cover.png";
            scene.SceneConfig = config;
            StackPanel sets = new StackPanel();
            ImageViewer viewer = new ImageViewer { Visibility = Visibility.Hidden };
            viewer.ButtonCloseClick += (s, e) => { viewer.ClearContent(); viewer.Visibility = Visibility.Hidden; };

            DockPanel content = new DockPanel { Visibility = Visibility.Hidden };
            DockPanel.SetDock(user, Dock.Top);
            DockPanel.SetDock(scene, Dock.Top);
            content.Children.Add(user);
            content.Children.Add(scene);
            content.Children.Add(new ScrollViewer { Content = sets });
            Grid root = new Grid();
            root.Children.Add(content);
            root.Children.Add(login);
            root.Children.Add(viewer);

            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            login.LoginSuccess += (sender, e) =>
            {
                login.RefreshUserInfo();
                user.Text = login.userInfo.nickname + "  积分: " + login.userInfo.credit;
                content.Visibility = Visibility.Visible;
                foreach (string taskId in taskIds)
                {
                    JArray artworks = RequestUtils.ListArtworksByTaskID(taskId, login.userAccessToken);
                    if (artworks == null)
                    {
                        continue;
                    }
                    ImageSetPanel set = new ImageSetPanel();
                    sets.Children.Add(set);
                    set.AttatchLoginWindow(login);
                    set.ImagesJObjects = artworks.ToObject<JObject[]>();
                    set.DeleteAllButtonClick += (s, a) => { set.DeleteImages(); sets.Children.Remove(set); };
                    set.ImagesMouseDown += (s, a) =>
                    {
                        viewer.ShowImageSetPanelContent(set, Grid.GetColumn(set.SelectedImagePanel));
                        viewer.Visibility = Visibility.Visible;
                    };
                    set.SetAsReferImageButtonsClick += (s, a) => RhinoApp.WriteLine((string)((JObject)set.SelectedImagePanel.Tag)["img_url"]);
                    timer.Tick += (s, a) => set.RefreshRunningTaskImageSet();
                }
                timer.Start();
            };
            new Application().Run(new Window { Title = "TaltaTo", Width = 1100, Height = 800, Content = root });
        }
    }
}
