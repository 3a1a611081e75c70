/*
 * Shows one scene as a card with a cover image, a title and a subtitle, and draws a border while
 * the pointer is over it. Setting SceneConfig reads a JSON scene object and, when its flags allow,
 * sets the image, texts and default prompt through the other properties. It also stores the render
 * mode application scene, render mode configs and styles, which callers read through read-only
 * properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace TaltaTo.WinForms
{
    /// <summary>
    /// ScenePanel.xaml 的交互逻辑
    /// </summary>
    public partial class ScenePanel : UserControl
    {
        private string _image_url;
        private BitmapImage _image;
        private Brush defaultBackground;
        private JObject _config;

        public ScenePanel()
        {
            InitializeComponent();
            // Keeps the background set in XAML so ImageUrl can restore it before each new image is
            // loaded.
            this.defaultBackground = this.imageBorder.Background;

        }

        private JObject[] _render_modes_configs;
        private string _renderModelApplicationScene;
        private string[] _renderStyles;

        /// <summary>
        /// The border is 1 unit thick while the pointer is inside and goes back to 0 in MouseLeave,
        /// acting as a hover highlight.
        /// </summary>
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            this.mainBorder.BorderThickness = new Thickness(1);
        }


        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            this.mainBorder.BorderThickness = new Thickness(0);
        }

        public string ImageUrl
        {
            get { return this._image_url; }
            set
            {
                // Resetting first means the previous picture is not left showing if loading the
                // new one throws.
                this.imageBorder.Background = this.defaultBackground; 
                this._image_url = value;
                    this._image = RequestUtils.GetBitmapImageFromUrl(this._image_url);
                    ImageBrush imageBrush = new ImageBrush(this._image);
                    // UniformToFill keeps the image's aspect ratio and crops whatever overflows
                    // the border.
                    imageBrush.Stretch = Stretch.UniformToFill;
                    this.imageBorder.Background = imageBrush;
            }
        }

        public BitmapImage Image
        {
            get { return this._image; }
        }
        public string DefaultPrompt { get; private set; }

        public string SceneSubtitle
        {
            set
            {
                this.textSceneSubTitle.Text = value;
            }
            get
            {
                return this.textSceneSubTitle.Text;
            }
        }
        public string SceneTitle
        {
            set
            {
                this.textSceneTitle.Text = value;
            }
            get
            {
                return this.textSceneTitle.Text;
            }
        }

        public string RenderModelApplicationScene
        {
            get
            {
                return this._renderModelApplicationScene;
            }
        }

        public JObject SceneConfig
        {
            get { return this._config; }
           set
            {
                _config= value;
                // Both enabled and rhino_enabled must be true. Otherwise no other field is
                // updated, so the panel keeps its earlier image and texts while _config holds the
                // new object.
                if (this._config.ContainsKey("enabled")&&(bool)this._config["enabled"]&&(bool)this._config["rhino_enabled"])
                {
                    this.ImageUrl= (string)this._config["cover_image"];
                    // The name is split on an em dash. For example, "A—B—C" gives title "A" and
                    // subtitle "C", and the middle part is not used. With "A—B" only the title is
                    // set, and any earlier subtitle stays.
                    string[] values = ((String)this._config["name"]).Split('—');
                    if (values.Length!=0)
                    {
                        this.SceneTitle = values[0];
                        if (values.Length>2)
                        {
                            this.SceneSubtitle = values[2];
                        }
       
                    }
                        this.DefaultPrompt = (string)this._config["default_prompt"];
                    this._renderModelApplicationScene = (string)this._config["render_mode_application_scene"];
                    // These JSON arrays become .NET arrays, which RenderModesConfigs and
                    // RenderStyles return as they are.
                    this._render_modes_configs = _config.GetValue("render_modes_config").ToObject<JObject[]>();
                    this._renderStyles = _config.GetValue("render_style_value").ToObject<String[]>();

                }

            }
        
        }

        public JObject[] RenderModesConfigs 
        { 
            get { 
                return this._render_modes_configs;
            }
        }

        public string[] RenderStyles
        {
            get
            {
                return this._renderStyles;
            }
        }
    }
}
