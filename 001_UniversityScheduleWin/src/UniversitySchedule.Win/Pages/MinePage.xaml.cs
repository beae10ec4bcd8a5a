/*
 * Shows the user's profile (nickname, student number, avatar) and offers links to other pages.
 * OnLoaded subscribes to AppState.DataChanged and refreshes the view, and OnUnloaded unsubscribes,
 * so refreshes only arrive while the page is loaded. Changing the avatar copies the picked image
 * to DataPaths.AvatarFile and re-reads it from there. Nickname edits go through a dialog and are
 * written into AppState.Data and saved.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using UniversitySchedule.Core;
using UniversitySchedule.Win.Controls;
using UniversitySchedule.Win.Platform;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Page = Microsoft.UI.Xaml.Controls.Page;

namespace UniversitySchedule.Win.Pages
{
    public sealed partial class MinePage : Page
    {
        public MinePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads AppState.Data on every access, so the page always works on whatever object
        /// AppState currently holds.
        /// </summary>
        private AppData Data => AppState.Data;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Paired with the removal in OnUnloaded so the static event does not keep calling or
            // holding a page that has left the tree.
            AppState.DataChanged += OnDataChanged;
            RefreshProfile();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            AppState.DataChanged -= OnDataChanged;
        }

        private void OnDataChanged() => RefreshProfile();

        private void RefreshProfile()
        {
            NameText.Text = Data.Settings.NickName;
            // A null, empty or whitespace-only user shows the placeholder text instead.
            StudentText.Text = string.IsNullOrWhiteSpace(Data.Jw.User) ? "未知学号" : Data.Jw.User;
            RefreshAvatar();
        }

        private void RefreshAvatar()
        {
            string avatarPath = DataPaths.AvatarFile;
            // If the ellipse fill is not an ImageBrush, brush is null and only the visibility
            // switch below takes effect.
            ImageBrush? brush = AvatarEllipse.Fill as ImageBrush;
            if (File.Exists(avatarPath))
            {
                // The avatar always lives at the same path, so ignoring the image cache makes a
                // newly copied file show up instead of the earlier bitmap.
                BitmapImage image = new()
                {
                    CreateOptions = BitmapCreateOptions.IgnoreImageCache
                };
                image.UriSource = new Uri(avatarPath);
                if (brush != null)
                {
                    brush.ImageSource = image;
                }

                AvatarEllipse.Visibility = Visibility.Visible;
                DefaultAvatar.Visibility = Visibility.Collapsed;
                return;
            }

            if (brush != null)
            {
                brush.ImageSource = null;
            }

            AvatarEllipse.Visibility = Visibility.Collapsed;
            DefaultAvatar.Visibility = Visibility.Visible;
        }

        private async void OnPickAvatar(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            try
            {
                Windows.Storage.Pickers.FileOpenPicker picker = new()
                {
                    SuggestedStartLocation = PickerLocationId.PicturesLibrary,
                    FileTypeFilter = { ".png", ".jpg", ".jpeg", ".bmp", ".webp" }
                };
                // A desktop WinUI picker has to be tied to a window handle before it can open;
                // this uses the root window.
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(App.Root!));
                StorageFile? file = await picker.PickSingleFileAsync();
                if (file == null)
                {
                    return;
                }

                // Creating the folder first lets the copy succeed on a first run, and overwrite
                // replaces any earlier avatar at the fixed path.
                Directory.CreateDirectory(DataPaths.Root);
                File.Copy(file.Path, DataPaths.AvatarFile, overwrite: true);
                RefreshAvatar();
            }
            catch (Exception ex)
            {
                // Any failure while picking or copying is shown as a dialog with the exception
                // message rather than escaping the async void handler.
                await new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    RequestedTheme = this.ActualTheme,
                    Title = "更换头像失败",
                    Content = ex.Message,
                    CloseButtonText = "知道了"
                }.ShowAsync();
            }
        }

        private async void OnEditName(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            TextBox input = new()
            {
                Text = Data.Settings.NickName,
                PlaceholderText = "同学",
                MaxLength = 20
            };

            ContentDialog dialog = new()
            {
                XamlRoot = this.XamlRoot,
                RequestedTheme = this.ActualTheme,
                Title = "修改昵称",
                Content = input,
                PrimaryButtonText = "保存",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary
            };

            ContentDialogResult result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
            {
                return;
            }

            // Input is trimmed, and a blank result falls back to the default name, e.g. "   " is
            // saved as "同学".
            string value = input.Text.Trim();
            if (value.Length == 0)
            {
                value = "同学";
            }

            Data.Settings.NickName = value;
            AppState.Save();
            // The label is set directly from the saved value after Data is updated and saved.
            NameText.Text = value;
        }

        private void OnCourseManage(object sender, RoutedEventArgs e)
        {
            // If there is no root window, the null-conditional call skips navigation.
            App.Root?.NavigateTo(typeof(CourseManagePage));
        }

        private void OnAppearance(object sender, RoutedEventArgs e)
        {
            App.Root?.NavigateTo(typeof(AppearancePage));
        }

        private void OnSettings(object sender, RoutedEventArgs e)
        {
            App.Root?.NavigateTo(typeof(SettingsHubPage));
        }

        private void OnHelp(object sender, RoutedEventArgs e)
        {
            App.Root?.NavigateTo(typeof(HelpPage));
        }
    }
}
