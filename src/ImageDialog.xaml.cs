/*
 * Shows one generation task's images as a row of ImagePanel children in gridImageSet, one grid
 * column per image. Assigning ImagesJObjects rebuilds the row in two passes.
 * CreateImagePanelForPanelSet builds and wires each panel, and for the first object it also reads
 * the nested task for title, time, status and button states. RenderImagePanel then loads each
 * panel's img_url, or marks it failed, using that status. AppendImages adds panels to the existing
 * row, and RefreshRunningTaskImageSet polls by taskId while the status is neither FINISHED nor
 * FAILED, swapping each panel's JSON by sub_task_id before re-rendering. Click and
 * set-as-reference events from the panels are re-raised by this control after SelectedImagePanel
 * is set. AttatchLoginWindow must run before polling, because the stored screen supplies the
 * access token.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Rhino;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace TaltaTo.WinForms
{
    /// <summary>
    /// ImageSetPanel.xaml 的交互逻辑
    /// </summary>
    public partial class ImageSetPanel : UserControl
    {
        public ImageSetPanel()
        {
            InitializeComponent();
            // The set-level delete button carries this control in Tag, so handlers added through
            // DeleteAllButtonClick can get back to the whole set from the sender.
            this.buttonDelete.Tag = this;
        }

        /// <summary>
        /// Keeps the screen for panels created later and for RefreshRunningTaskImageSet, and hands
        /// it to every panel already in the grid. The catch quietly ends the loop on
        /// InvalidOperationException, which enumeration raises if Children changes during the loop.
        /// </summary>
        public void AttatchLoginWindow(LoginScreen window)
        {
            screen = window;
            try
            {
                foreach (ImagePanel image in gridImageSet.Children)
                {
                    image.AttatchLoginWindow(window);
                }
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Calls Delete on each panel but leaves it in the grid; panels are removed only by
        /// Image_DeleteButtonClick or by the next ImagesJObjects assignment.
        /// </summary>
        public void DeleteImages()
        {
            try
            {
                foreach (ImagePanel image in gridImageSet.Children)
                {
                    image.Delete();
                }
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        // Events
        public event RoutedEventHandler SetAsReferImageButtonsClick;
        public event MouseButtonEventHandler ImagesMouseDown;
        /// <summary>
        /// Subscriptions go straight onto buttonDelete.Click, so nothing is stored here and the
        /// handlers see the button as sender.
        /// </summary>
        public event RoutedEventHandler DeleteAllButtonClick
        {
            add
            {
                this.buttonDelete.Click += value;
            }
            remove
            {
                this.buttonDelete.Click -= value;
            }        
        }

        /// <summary>
        /// Holds DeleteOneButtonClick subscribers so that panels created after subscribing also get
        /// them; the accessors below also update panels that already exist.
        /// </summary>
        private List<RoutedEventHandler> _deleteButtonClickHandlers = new List<RoutedEventHandler>();
        public event RoutedEventHandler DeleteOneButtonClick
        {
            add
            {
                _deleteButtonClickHandlers.Add(value);
                // register existed image panel
                foreach (ImagePanel image in gridImageSet.Children)
                {
                    image.buttonDelete.Click += value;
                }
                
            }
            remove
            {
                // List.Remove drops only the first equal entry, matching the single -= applied to
                // each existing button.
                _deleteButtonClickHandlers.Remove(value);
                foreach (ImagePanel image in gridImageSet.Children)
                {
                    image.buttonDelete.Click -= value;
                }
            }
        }

        /// <summary>
        /// Server JSON, one object per image in creation order; AppendImages grows it one element
        /// at a time, and deletion does not shrink it.
        /// </summary>
        private JObject[] _imagesJObjects;

        /// <summary>
        /// Width is a quarter of this control's ActualWidth minus 20. If that width is still 0, it
        /// uses a StackPanel parent's width, and otherwise 250. For example, a 1080 wide control
        /// gives 250.
        /// </summary>
        public void RecalculateImageSize()
        {
            double _width = 250;
            if (this.ActualWidth > 0)
            {
                _width = this.ActualWidth / 4 - 20;
            }
            else if (this.Parent != null && this.Parent is StackPanel)
            {
                StackPanel parent = (StackPanel)this.Parent;
                if (parent.ActualWidth > 0)
                {
                    _width = parent.ActualWidth / 4 - 20;
                }
            }

            try
            {
                foreach (ImagePanel child in gridImageSet.Children)
                {
                    // The ratio is read before Width changes so the aspect is kept; a 250×375
                    // panel (ratio 1.5) resized to width 200 becomes 200×300.
                    double _ratio = child.Height / child.Width;
                    child.Width = _width;
                    child.Height = _ratio * _width;
                    Common.DispatcherHelper.DoEvents(); // 不然不会刷新view
                }
            }
            catch (System.InvalidOperationException ex)
            {
            }
        }

        /// <summary>
        /// taskId and taskFinished, together with the public taskStatus, come from the first
        /// object's nested task and decide whether RefreshRunningTaskImageSet polls at all.
        /// </summary>
        private string taskId;
        private bool taskFinished;
        public string taskStatus;

        private LoginScreen screen;

        /// <summary>
        /// Creates a square panel at grid column i and wires its buttons and delete handlers.
        /// task_status and task_finished are ref parameters, so the values read when i is 0 flow
        /// back to the caller and later drive RenderImagePanel for every panel. For any other i
        /// they pass through unchanged.
        /// </summary>
        private ImagePanel CreateImagePanelForPanelSet(JObject obj, double _width, int i, ref string task_status, ref bool task_finished)
        {
            ImagePanel image = new ImagePanel();
            image.Tag = obj;
            image.Width = _width;
            // Starts square; RenderImagePanel resets the height from the real image's aspect once
            // an image is present.
            image.Height = _width;
            image.SpinnerRatio = 0.6;
            gridImageSet.Children.Add(image);
            image.SetValue(Grid.ColumnProperty, i);
            image.AttatchLoginWindow(screen);

            // 每个按钮绑定事件需要Tag引用image，以保证event handler是讲的
            image.buttonSetRefer.Tag = image;
            // Image_DeleteButtonClick and DeleteOneButtonClick subscribers recover the panel from
            // the button's Tag, and the owning set from its DataContext.
            image.buttonDelete.Tag = image;
            image.buttonDelete.DataContext = this;


            // 重要！注册删除本图片的时候的消息
            image.DeleteButtonClick += this.Image_DeleteButtonClick;

            // 将自己加入删除时通知的队列
            foreach (RoutedEventHandler f in _deleteButtonClickHandlers)
            {
                // Attaches every delete-one handler subscribed so far, so the order of
                // subscription and panel creation does not matter.
                image.buttonDelete.Click += f;
            }

            // Expects every object to carry is_public as a boolean.
            image.IsPublic = (bool)obj["is_public"];

            // Only the first object's task sets the title, time and status; AppendImages starts at
            // 1 so this branch is skipped there.
            if (i == 0)
            {
                // 渲染所有和task相关的数据，只基于第一张
                JObject jobj_task_object = (JObject)obj.GetValue("task");
                JToken jobj_mode_arg = jobj_task_object.GetValue("render_mode_argument");
                taskId = (string)jobj_task_object["id"];
                // The title is taken from prompt only when render_mode_argument has child values;
                // otherwise textTitle keeps its previous text.
                if (jobj_mode_arg != null && jobj_mode_arg.HasValues)
                {
                    JObject jobj_mode_arg_obj = (JObject)jobj_mode_arg;
                    textTitle.Text = (string)jobj_mode_arg_obj["prompt"];
                }
                textDatetime.Text = (string)jobj_task_object["create_time_utc"];


                task_status = (string)jobj_task_object["status"];
                task_finished = (task_status == "FINISHED");
                // FINISHED enables both buttons, FAILED enables only Delete, and any other status,
                // such as a running task, disables both.
                if (task_status == "FINISHED")
                {
                    this.buttonDownload.IsEnabled = true;
                    this.buttonDelete.IsEnabled = true;
                }
                else if (task_status == "FAILED")
                {
                    this.buttonDownload.IsEnabled = false;
                    this.buttonDelete.IsEnabled = true;
                } else
                {
                    this.buttonDelete.IsEnabled = false;
                    this.buttonDownload.IsEnabled = false;
                }
                taskStatus = task_status;
                taskFinished = task_finished;
            }

            return image;
        }

        private void RenderImagePanel(ImagePanel image, string task_status, bool task_finished)
        {
            // 渲染图片状态
            JToken img_url_obj = ((JObject)image.Tag).GetValue("img_url");
            // For a finished task, any img_url key loads, even an empty one. For an unfinished
            // task, only a non-empty URL loads, so panels whose image is not ready yet are left as
            // they are.
            if (img_url_obj != null && task_finished || (!task_finished && img_url_obj != null && !string.IsNullOrEmpty((string)img_url_obj)))
            {
                // 有这个key就加载图片，没有就是生成中
                image.SetAsReferImageButtonClick += this.Image_SetAsReferImageButtonClick;
                image.ImageMouseDown += this.Image_ImageMouseDown;
                image.WithToolbar = true;
                image.ImageUrl = (string)img_url_obj;

                if (image.Image != null)
                {
                    // Height follows the loaded image's aspect: an 800×1200 image in a panel of
                    // width 250 gives ratio 1.5 and height 375. This runs only if Image is already
                    // set after ImageUrl is assigned.
                    double _ratio = (image.Image.Height * 1.0) / image.Image.Width; // 等比缩放直接用原图宽高比
                    image.Height = _ratio * image.Width;
                    Common.DispatcherHelper.DoEvents(); // image.Image渲染不立刻显示
                }

            }
            // Applied to every panel whenever the task failed, independent of the URL branch
            // above.
            if (task_status == "FAILED")
            {
                image.Fail("生成失败");
                image.panelToolbar.Visibility = Visibility.Collapsed;
            }
        }

        public JObject[] ImagesJObjects 
        { 
            get { return _imagesJObjects;  } 
            
            set 
            {
                try
                {
                    _imagesJObjects = value;
                    // The setter clears all panels first, so assigning the same array again
                    // rebuilds the whole row.
                    this.gridImageSet.Children.Clear();
                    int i = 0;
                    bool task_finished = false;
                    // These defaults stay in effect only if the array is empty, in which case
                    // nothing is rendered.
                    string task_status = "RUNNING";
                    double _width = 250;
                    if (this.ActualWidth > 0)
                    {
                        _width = this.ActualWidth / 4 - 20;
                    }
                    else if (this.Parent != null && this.Parent is StackPanel)
                    {
                        StackPanel parent = (StackPanel)this.Parent;
                        if (parent.ActualWidth > 0)
                        {
                            _width = parent.ActualWidth / 4 - 20;
                        }
                    }
                    foreach (JObject obj in _imagesJObjects)
                    {
                        CreateImagePanelForPanelSet(obj, _width, i, ref task_status, ref task_finished);
                        ++i;
                        Common.DispatcherHelper.DoEvents();
                    }
                    // Rendering waits for a second pass because the task status is known only
                    // after the first object has been processed.
                    foreach (ImagePanel image in gridImageSet.Children)
                    {
                        // 渲染图片状态
                        RenderImagePanel(image, task_status, task_finished);
                        Common.DispatcherHelper.DoEvents();
                    }
                }
                catch (System.InvalidOperationException ex)
                {

                }
            }
        }
        /// <summary>
        /// Requires ImagesJObjects to have been assigned first, since _imagesJObjects.Length is
        /// read. New panels take columns starting at 1 whatever the current child count is. The
        /// status comes from the first new object and is applied to every panel in this batch,
        /// while title and time stay unchanged.
        /// </summary>
        public void AppendImages(JObject[] images)
        {
            int i = 1;
            string task_status = "RUNNING";
            bool task_finished = false;
            double _width = 250;
            if (this.ActualWidth > 0)
            {
                _width = this.ActualWidth / 4 - 20;
            }
            else if (this.Parent != null && this.Parent is StackPanel)
            {
                StackPanel parent = (StackPanel)this.Parent;
                if (parent.ActualWidth > 0)
                {
                    _width = parent.ActualWidth / 4 - 20;

                }
            }

            ImagePanel imageActual = null;
            foreach (JObject obj in images)
            {
                if (i == 1)
                {
                    // 渲染所有和task相关的数据，只做一次
                    JObject jobj_task_object = (JObject)obj.GetValue("task");
                    taskId = (string)jobj_task_object["id"];

                    task_status = (string)jobj_task_object["status"];
                    task_finished = (task_status == "FINISHED");
                    taskStatus = task_status;
                    taskFinished = task_finished;
                }
                imageActual = CreateImagePanelForPanelSet(obj, _width, i, ref task_status, ref task_finished);
                RenderImagePanel(imageActual, task_status, task_finished);
                // Array.Resize copies into an array one longer, then the new object fills the last
                // slot.
                Array.Resize(ref _imagesJObjects, _imagesJObjects.Length + 1);
                _imagesJObjects[_imagesJObjects.Length - 1] = obj;

                ++i;
            }
        }

        public void RefreshRunningTaskImageSet()
        {
            // A null taskStatus, meaning nothing has been loaded yet, does not return here.
            if (taskStatus == "FINISHED" || taskStatus == "FAILED")
            {
                return;
            }

            // Refresh image set a time
            JArray jobj_array = RequestUtils.ListArtworksByTaskID(taskId, screen.userAccessToken);
            if (jobj_array == null)
            {
                return; // 没有拿到最新的image list，稍后下一轮询重新拿
            }

            int i = 0;
            foreach (JObject obj in jobj_array)
            {
                if (i == 0)
                {
                    // 只渲染一次taskId，是否有刷新
                    JObject jobj_task_object = (JObject)obj.GetValue("task");
                    // The task fields and button states are refreshed from the first returned
                    // object, using the same status table as CreateImagePanelForPanelSet.
                    taskId = (string)jobj_task_object["id"];
                    taskStatus = (string)jobj_task_object["status"];
                    // 更新一次服务器端的数据
                    this.taskFinished = (taskStatus == "FINISHED");
                    if (taskStatus == "FINISHED")
                    {
                        this.buttonDownload.IsEnabled = true;
                        this.buttonDelete.IsEnabled = true;
                    }
                    else if(taskStatus == "FAILED")
                    {
                        this.buttonDownload.IsEnabled = false;
                        this.buttonDelete.IsEnabled = true;
                    } else
                    {
                        this.buttonDelete.IsEnabled = false;
                        this.buttonDownload.IsEnabled = false;
                    }
                }
                ++i;
                // 每次检查是否有sub task id对上，对上了就更新tag里的json内容，退出循环
                string sub_task_id = (string)obj["sub_task_id"];
                foreach (ImagePanel p in this.gridImageSet.Children)
                {
                    if ((string)((JObject)p.Tag)["sub_task_id"] == sub_task_id)
                    {
                        p.Tag = obj; // 更新最新的ImagePanel引用的
                        break;
                    }
                }
            }
            foreach (ImagePanel image in gridImageSet.Children)
            {
                // 渲染图片状态
                RenderImagePanel(image, taskStatus, this.taskFinished);
                Common.DispatcherHelper.DoEvents();
            }
        }

        private void Image_DeleteButtonClick(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless the user confirms with Yes.
            if (MessageBox.Show("您是要删除本图片吗？", "注意", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            Button btn = (Button)sender;
            if (btn == null)
            {
                return;
            }

            // The Tag was set to the owning panel in CreateImagePanelForPanelSet.
            ImagePanel image = (ImagePanel)btn.Tag;
            if (image == null)
            {
                return;
            }
            image.Delete();

            // 删除图片，实现向左滑动
            int index = (int)image.GetValue(Grid.ColumnProperty);
            this.gridImageSet.Children.Remove(image);
            try
            {
                foreach (ImagePanel panelImage in this.gridImageSet.Children)
                {
                    int col_index = (int)panelImage.GetValue(Grid.ColumnProperty);
                    if (col_index > index)
                    {
                        panelImage.SetValue(Grid.ColumnProperty, col_index - 1);
                    }
                }
            }
            catch (System.InvalidOperationException ex)
            {

            }

        }

        public ImagePanel SelectedImagePanel { get; private set; }
        /// <summary>
        /// Records the clicked panel, then re-raises the original mouse arguments with this set as
        /// sender, so listeners read SelectedImagePanel.
        /// </summary>
        private void Image_ImageMouseDown(object sender, MouseButtonEventArgs e)
        {
            ImagePanel image = (ImagePanel)sender;
            this.SelectedImagePanel = image;
            // 转发自己的参数
            MouseButtonEventHandler h = this.ImagesMouseDown;
            if (h != null)
            {
                h(this, e);
            }
        }

        /// <summary>
        /// The sender is the panel's set-as-reference button, whose Tag is the panel.
        /// </summary>
        private void Image_SetAsReferImageButtonClick(object sender, RoutedEventArgs e)
        {
            Button btn = (Button)sender;
            if (btn == null)
            {
                return;
            }

            ImagePanel image = (ImagePanel)btn.Tag;
            this.SelectedImagePanel = image;
            RoutedEventHandler h = this.SetAsReferImageButtonsClick;
            if (h != null)
            {
                h(this, e);
            }
        }

        private void buttonDownload_Click(object sender, RoutedEventArgs e)
        {
            // An empty row returns before any dialog opens.
            if (this.gridImageSet.Children.Count == 0)
            {
                // no content to download
                return;
            }

            System.Windows.Forms.FolderBrowserDialog folderDlg = new System.Windows.Forms.FolderBrowserDialog();
            folderDlg.Description = "请选择文件路径";

            if (folderDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                int i = 1;
                try
                {


                    foreach (ImagePanel imagePanel in this.gridImageSet.Children)
                    {
                        // Each image is saved as PNG under a fresh GUID plus a 1-based index, such
                        // as "<guid>_生成方案_1_.png", so repeated downloads into one folder do not
                        // collide.
                        String filename = folderDlg.SelectedPath + "/" + Guid.NewGuid().ToString() + "_生成方案_" + i++ + "_.png";
                        imagePanel.Image.Save(filename, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                catch (System.InvalidOperationException ex)
                {

                }
                MessageBox.Show("保存成功");
                RhinoApp.WriteLine("[IxleZo Scene Render] -----保存成功----- ");
            }
            
        }

        private void buttonCopy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the title, which holds the task's prompt when one was present.
            Clipboard.SetText(textTitle.Text);
            MessageBox.Show("复制成功，现在可去粘贴。");
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps panel widths at a quarter of the control as it resizes.
            this.RecalculateImageSize();
        }
    }
}
