/*
 * Lets the user draw freehand strokes over a form field's image attachment and save the result
 * back to that attachment's file. The constructor clones the field and records which attachment is
 * being edited. The first paint loads that file into BitMapToSave, or a blank bitmap, and scales
 * it to the canvas. Touch events build one SKPath per finger, and UpdateBitmap renders them into
 * BitMapToSave before asking the canvas to repaint. Saving encodes BitMapToSave, writes it to the
 * attachment's file, broadcasts the updated clone through MessagingCenter and closes the modal
 * page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FFImageLoading.Forms;
using PrileLix.DependencyServices;
using PrileLix.Utility;
using Newtonsoft.Json;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PrileLix.Forms
{
    [XamlCompilation( XamlCompilationOptions.Compile )]
    public partial class AnnotationPage : ContentPage
    {
        public PrileLix.Drawing.CPaintBrushColorOption PaintBrushColor {get; set;}
        public int PaintBrushStrokeWidth {get; set;} = 5;

        /// <summary>
        /// Paths still being drawn, keyed by the touch Id, so each finger that is down owns its own
        /// path.
        /// </summary>
        private Dictionary<long, SKPath> InProgressPaths = new Dictionary<long, SKPath>();
        private List<SKPath> CompletedPaths = new List<SKPath>();
        /// <summary>
        /// Brush for each completed path, keyed by the path's native handle and captured at
        /// release, so later colour or size changes leave finished strokes as they were.
        /// </summary>
        private Dictionary<long, SKPaint> CompletedPathBrushObjects = new Dictionary<long, SKPaint>();

        /// <summary>
        /// Starts at 0x0 and is refreshed on every paint; blank bitmaps are created at this size.
        /// </summary>
        private SKImageInfo CanvasSize = new SKImageInfo(0,0);
        /// <summary>
        /// Null means the field has no attachment to edit yet; saving then creates one and sets
        /// this to its index.
        /// </summary>
        private int? AttachmentIndex;
        private SKPaintStyle PaintBrushStyle = SKPaintStyle.Stroke;
        private SKStrokeCap PaintBrushStrokeCap = SKStrokeCap.Round;
        private SKStrokeJoin PaintBrushStrokeJoin = SKStrokeJoin.Round;
        /// <summary>
        /// The single bitmap that is both shown and saved; strokes are drawn into its pixels rather
        /// than kept as a separate layer.
        /// </summary>
        private SKBitmap BitMapToSave;
        private byte[] ByteArrayOfFile;
        private bool IsClearing = false;

        private bool GenerateNewBitmap = false;
        private SKSurface CanvasSurface;

        public CFormField SelectedFormField = new CFormField();

        private List<PrileLix.Drawing.CPaintBrushColorOption> PaintColorOptionList {get;set;} = new List<PrileLix.Drawing.CPaintBrushColorOption>();
        private List<int> PaintColorSizesList {get;set;} = new List<int>();

        public AnnotationPage( CFormField FormField )
        {
            InitializeComponent();
            // Bindings on the page resolve against its own properties, such as PaintBrushColor and
            // PaintBrushStrokeWidth.
            this.BindingContext = this;

            PopulateBrushColorPicker();
            PopulateBrushSizesPicker();


            //Clone the current form field values, which will be sent back when we return
            SelectedFormField = JsonConvert.DeserializeObject<CFormField>( JsonConvert.SerializeObject( FormField ) );

            // Read from the clone, so it indexes the clone's attachment list, which is the list
            // that saving changes.
            AttachmentIndex = this.SelectedFormField.FieldValue.SelectedAttachmentIndex;
        }

        /// <summary>
        /// Because strokes are already part of BitMapToSave, clearing the path collections alone
        /// would not remove them; the bitmap is reloaded from the file. The reloaded bitmap is
        /// scaled again at the next paint.
        /// </summary>
        private void OnClearButton_Clicked( object sender, EventArgs args )
        {
            InProgressPaths.Clear();
            CompletedPaths.Clear();
            CompletedPathBrushObjects.Clear();
            this.canvasView.InvalidateSurface();

            BitMapToSave = GetBitMapFromFile();

            this.canvasView.InvalidateSurface();
        }

        /// <summary>
        /// Encodes the current bitmap before any attachment bookkeeping, so the saved image is
        /// exactly what is on screen at the moment of the tap.
        /// </summary>
        private async void OnSaveButton_Clicked( object sender, EventArgs args )
        {
            SKImage Image = SKImage.FromBitmap( BitMapToSave );

            bool Successful = false;

            // A new attachment is appended to the clone, and its index becomes the last one, for
            // example 2 when the list already held two files.
            if( AttachmentIndex == null )
            {
                var NewAttachment = new CFileAttachment();
                NewAttachment.RecordType = CFileAttachment.eRecordType.FORM_BUILDER_FIELD_VALUE;
                NewAttachment.GetCachedFilePath();
                SelectedFormField.FieldValue.AttachmentFiles.Add( NewAttachment );
                AttachmentIndex = SelectedFormField.FieldValue.AttachmentFiles.Count - 1;
            }

            string FilePath = this.SelectedFormField.FieldValue.AttachmentFiles[ (int)this.AttachmentIndex ].GetCachedFilePath();
            string FileFolder = Path.GetDirectoryName( FilePath );
            string FileName = SelectedFormField.FieldValue.AttachmentFiles[ (int)this.AttachmentIndex ].OriginalFilename;
            // An attachment without a name is saved as Drawing.png. The name is also stored on the
            // attachment, so the next save finds the same file.
            if( FileName.Length == 0 )
            {
                FileName = "Drawing.png";
                SelectedFormField.FieldValue.AttachmentFiles[ (int)this.AttachmentIndex ].OriginalFilename = "Drawing.png";
            }

            // The target path is the cached file's folder joined with OriginalFilename. An
            // existing file keeps its format; an unknown extension closes the page without writing
            // and without sending any message.
            if( DependencyService.Get<IFileUtility>().DoesFileExist( FileFolder + "/" + FileName ) == true )
            {
                SKEncodedImageFormat ImageFormat = SKEncodedImageFormat.Jpeg;
                if( FileName.ToLower().EndsWith(".jpg") || FileName.ToLower().EndsWith(".jpeg" ))
                {
                    ImageFormat = SKEncodedImageFormat.Jpeg;
                } else if( FileName.ToLower().EndsWith(".png"))
                {
                    ImageFormat = SKEncodedImageFormat.Png;
                }
                else
                {
                    await this.Navigation.PopModalAsync();
                    return;
                }

                SKData Data = Image.Encode( ImageFormat, 1000 );
                Successful = await DependencyService.Get<IFileUtility>().OverwriteFileAsync( FileFolder + "/" + FileName, Data.ToArray() );
            }
            else
            {
                // A new file is always written as PNG, whatever its name.
                SKData Data = Image.Encode( SKEncodedImageFormat.Png, 80 );
                Successful = await DependencyService.Get<IFileUtility>().SaveFileAsync( FileFolder + "/" + FileName, Data.ToArray() );
            }

            // Only a successful write marks the attachment as unsynchronized and publishes the
            // clone under "AttachmentUpdated".
            if( Successful == true )
            {
                SelectedFormField.FieldValue.AttachmentFiles[ (int)this.AttachmentIndex ].Synchronized = false;
                MessagingCenter.Send( this, "AttachmentUpdated", this.SelectedFormField );
            }
            else
            {
                // On failure the page stays open with its strokes intact, so the user can try
                // again.
                await this.DisplayAlert( CPopup.GenericErrorTitle, "An error occurred while trying to save", CPopup.GenericCancel );
                return;
            }

            // Removes the file's entry from FFImageLoading's disk cache, so image views that show
            // the same path load the new content instead of a stale copy.
            await CachedImage.InvalidateCache( ImageSource.FromFile( FileFolder + "/" + FileName ), FFImageLoading.Cache.CacheType.Disk, true );
            await this.Navigation.PopModalAsync();
        }

        private async void OnBackButton_Clicked( object sender, EventArgs args )
        {
            await this.Navigation.PopModalAsync();
        }

        /// <summary>
        /// Each touch Id tracks one finger, so several fingers can draw separate strokes at the
        /// same time. Every change re-renders the bitmap.
        /// </summary>
        private void OnTouchEffectAction( object sender, PrileLix.Drawing.TouchActionEventArgs args )
        {
            switch (args.Type)
            {
                case PrileLix.Drawing.TouchActionType.Pressed:
                    // A second press with an Id that is already drawing is ignored, so that path
                    // is not restarted.
                    if (!InProgressPaths.ContainsKey( args.Id ) )
                    {
                        SKPath path = new SKPath();
                        path.MoveTo( ConvertToPixel( args.Location ) );
                        InProgressPaths.Add( args.Id, path );
                        UpdateBitmap();
                    }
                    break;

                case PrileLix.Drawing.TouchActionType.Moved:
                    if( InProgressPaths.ContainsKey( args.Id ) )
                    {
                        InProgressPaths[args.Id].LineTo( ConvertToPixel( args.Location ) );
                        UpdateBitmap();
                    }
                    break;

                case PrileLix.Drawing.TouchActionType.Released:
                    if( InProgressPaths.ContainsKey( args.Id ) )
                    {
                        CompletedPaths.Add( InProgressPaths[args.Id] );
                        // The brush is fixed here, at release, using the colour and width selected
                        // at that moment.
                        CompletedPathBrushObjects.Add( InProgressPaths[args.Id].Handle.ToInt64(), GetPaintBrush() );
                        InProgressPaths.Remove( args.Id );
                        UpdateBitmap();
                    }
                    break;

                // A cancelled touch drops its path without keeping it as a completed stroke.
                case PrileLix.Drawing.TouchActionType.Cancelled:
                    if( InProgressPaths.ContainsKey( args.Id ) )
                    {
                        InProgressPaths.Remove( args.Id );
                        UpdateBitmap();
                    }
                    break;

                // Leaving the view does not end the stroke; the path stays open until it is
                // released or cancelled.
                case PrileLix.Drawing.TouchActionType.Exited:
                    break;
            }
        }

        /// <summary>
        /// Maps view units to canvas pixels. For example, a 360-unit-wide view backed by a
        /// 1080-pixel canvas turns X = 100 into 300.
        /// </summary>
        SKPoint ConvertToPixel( Point Pt )
        {
            return new SKPoint( (float)( canvasView.CanvasSize.Width * Pt.X / canvasView.Width ),
                                (float)( canvasView.CanvasSize.Height * Pt.Y / canvasView.Height ) );
        }

        void OnCanvasViewPaintSurface(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo CurImageInfo = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;
            CanvasSize = CurImageInfo;
            CanvasSurface = surface;

            // The first paint loads the file. CanvasSize is assigned just before, so a blank
            // fallback bitmap gets the real canvas size.
            if( this.BitMapToSave == null )
            {
                BitMapToSave = GetBitMapFromFile();
            }

            this.CanvasGrid.WidthRequest = BitMapToSave.Width;
            this.CanvasGrid.HeightRequest = BitMapToSave.Height;

            // Scales when the image is smaller in both dimensions or larger in either one, keeping
            // its aspect ratio so it fits the canvas.
            if( ( BitMapToSave.Width < CurImageInfo.Width && BitMapToSave.Height < CurImageInfo.Height ) ||
                ( BitMapToSave.Width > CurImageInfo.Width || BitMapToSave.Height > CurImageInfo.Height ) )
            {
                int ImageWidth = BitMapToSave.Width;
                int ImageHeight = BitMapToSave.Height;
                double ImageRatio = (double)ImageWidth / (double)ImageHeight;
                double RatioWidthChange = (double)BitMapToSave.Width / CurImageInfo.Width;
                double RatioHeightChange = (double)BitMapToSave.Height / CurImageInfo.Height;

                // The dimension that overflows most, or fills least, takes the canvas size. For a
                // 2000x1000 image on a 1000x800 canvas, the ratios are 2 and 1.25, giving
                // 1000x500. For a 400x300 image on an 800x900 canvas, the ratios are 0.5 and 0.33,
                // giving 800x600.
                if( RatioWidthChange >= RatioHeightChange )
                {
                    ImageWidth = CurImageInfo.Width;
                    ImageHeight = (int)( ImageWidth / ImageRatio );
                }
                else
                {
                    ImageHeight = CurImageInfo.Height;
                    ImageWidth = (int)( ImageHeight * ImageRatio );
                }

                var losslessResize = new SKBitmap( ImageWidth, ImageHeight, false );
                SKBitmap.Resize( losslessResize, BitMapToSave, SKBitmapResizeMethod.Lanczos3 );
                BitMapToSave = losslessResize;
            }

            // Drawn at the top-left corner with no further scaling, so touch coordinates map
            // one-to-one onto bitmap pixels.
            canvas.Clear();
            canvas.DrawBitmap( BitMapToSave, 0, 0 );
        }

        private void PopulateBrushColorPicker()
        {
            // The default is a separate object equal to the first list entry rather than the same
            // instance.
            PaintBrushColor = new PrileLix.Drawing.CPaintBrushColorOption{ Color = SKColors.Black, Name = "Black" };
            PaintColorOptionList.Add( new PrileLix.Drawing.CPaintBrushColorOption{ Color = SKColors.Black, Name = "Black" } );
            PaintColorOptionList.Add( new PrileLix.Drawing.CPaintBrushColorOption{ Color = SKColors.Blue, Name = "Blue" } );
            PaintColorOptionList.Add( new PrileLix.Drawing.CPaintBrushColorOption{ Color = SKColors.Green, Name = "Green" } );
            PaintColorOptionList.Add( new PrileLix.Drawing.CPaintBrushColorOption{ Color = SKColors.Magenta, Name = "Magenta" } );
            PaintColorOptionList.Add( new PrileLix.Drawing.CPaintBrushColorOption{ Color = SKColors.Red, Name = "Red" } );
            PaintColorOptionList.Add( new PrileLix.Drawing.CPaintBrushColorOption{ Color = SKColors.Yellow, Name = "Yellow" } );

            BrushColorPicker.ItemsSource = PaintColorOptionList;
        }

        private void PopulateBrushSizesPicker()
        {
            // Includes 5, the default stroke width.
            PaintColorSizesList.Add( 1 );
            PaintColorSizesList.Add( 3 );
            PaintColorSizesList.Add( 5 );
            PaintColorSizesList.Add( 10 );

            BrushSizePicker.ItemsSource = PaintColorSizesList;
        }

        /// <summary>
        /// Opens a canvas on BitMapToSave itself, so everything drawn here becomes part of the
        /// bitmap that is later shown and saved.
        /// </summary>
        private void UpdateBitmap()
        {
            using( var surface = new SKCanvas( BitMapToSave ) )
            {
                surface.DrawBitmap( BitMapToSave, 0, 0 );

                foreach( var path in CompletedPaths )
                {
                    // Each completed path is looked up by its native handle in the brush map
                    // filled at release.
                    surface.DrawPath( path, CompletedPathBrushObjects[path.Handle.ToInt64()] );
                }

                foreach( var path in InProgressPaths.Values )
                {
                    // Strokes still in progress use the current brush, so changing colour or size
                    // mid-stroke changes them too.
                    surface.DrawPath( path, GetPaintBrush() );
                }
            }

            canvasView.InvalidateSurface();
        }

        /// <summary>
        /// Returns a new SKPaint on every call, built from the currently selected colour and stroke
        /// width.
        /// </summary>
        private SKPaint GetPaintBrush()
        {
            SKPaint PaintBrush = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                Color = PaintBrushColor.Color,
                StrokeWidth = PaintBrushStrokeWidth,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round
            };

            return PaintBrush;
        }

        private SKBitmap GetBitMapFromFile()
        {
            var Image = new SKBitmap();

            try
            {
                // With no attachment index, 9999 is used. If that lookup or the file read throws,
                // the catch returns a blank bitmap instead.
                string FilePath = this.SelectedFormField.FieldValue.AttachmentFiles[ this.AttachmentIndex ?? 9999 ].GetCachedFilePath();
                ByteArrayOfFile = File.ReadAllBytes( FilePath );
                // A file that cannot be decoded also falls back to a blank bitmap at the canvas
                // size.
                Image = SKBitmap.Decode( ByteArrayOfFile ) ?? new SKBitmap( CanvasSize.Width, CanvasSize.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul );
            }
            catch( System.Exception )
            {
                Image = new SKBitmap( CanvasSize.Width, CanvasSize.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul );
            }

            return Image;
        }
        public void MyEvent( object sender, EventArgs e )
        {
        }
    }
}
