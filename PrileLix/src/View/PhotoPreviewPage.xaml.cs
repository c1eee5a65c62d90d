using FFImageLoading.Forms;
using PrileLix.Utility;
using Plugin.Media.Abstractions;
using System;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PhotoPreviewPage : ContentPage
    {
        //lets us specify the source as local file path
        //mediafile, uri, or image source
        public PhotoPreviewPage(string ImageFilePath)
        {
            //call setup method to do some stuff that we should always do
            SetupPhotoPreviewPage();

            //set the CachedImage source property as the passed in file path
            ImagePreviewImage.Source = ImageFilePath;
        }

        public PhotoPreviewPage(ImageSource Source)
        {
            //call setup method to do some stuff that we should always do
            SetupPhotoPreviewPage();

            //set the CachedImage source property as the passed in image source
            ImagePreviewImage.Source = Source;
        }

        public PhotoPreviewPage(Uri ImageURI)
        {
            //call setup method to do some stuff that we should always do
            SetupPhotoPreviewPage();

            //get the image from the url
            GetImageFromURI(ImageURI);
        }

        public PhotoPreviewPage(MediaFile MediaPluginFile)
        {
            //call setup method to do some stuff that we should always do
            SetupPhotoPreviewPage();

            // The factory runs each time the image needs loading, so the file is reopened and
            // rotated on every call rather than sharing one stream.
            ImagePreviewImage.Source = ImageSource.FromStream(() =>
            {
                Stream StreamToReturn = MediaPluginFile.GetStreamWithImageRotatedForExternalStorage();

                return StreamToReturn;
            });
        }

        public void SetupPhotoPreviewPage()
        {
            // This must run before ImagePreviewImage is used, which is why every constructor calls
            // setup first.
            InitializeComponent();

            BindingContext = this;
        }

        /// <summary>
        /// Async void: the constructor returns before the download finishes, and the source is set
        /// only once it completes.
        /// </summary>
        public async void GetImageFromURI(Uri ImageURI)
        {
            byte[] ByteArrayOfImage = await CImageHelper.GetByteArrayFromURL(ImageURI.ToString());

            // An empty download shows the no-image resource instead of a blank preview.
            if (ByteArrayOfImage.Length < 1)
            {
                ByteArrayOfImage = CImageHelper.GetByteArrayOfNoImageResource();
            }

            ByteArrayOfImage = CImageHelper.GetResizedImage(ByteArrayOfImage, 1080, 1980, false);

            // A new MemoryStream per call means each reload reads the array from the start.
            ImagePreviewImage.Source = ImageSource.FromStream(() => new MemoryStream(ByteArrayOfImage));
        }

        public void ImagePreview_Tapped(object sender, EventArgs e)
        {
            //pop the "modal" page (non modal page now) straight away instead of having to tap again
            Navigation.PopModalAsync(false);
        }

        protected override void OnAppearing()
        {
            // A false flag skips this one appearance and resets the flag, so later appearances are
            // not skipped.
            if (CDevice.IsOnAppearingAllowedToExecute == false)
            {
                CDevice.IsOnAppearingAllowedToExecute = true;
                return;
            }

        }
    }
}
