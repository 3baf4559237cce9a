/*
 * Draws the phone's start tile images and applies them to the first active tile. RegenerateTiles
 * is the entry point. It creates the white brush that the text helpers paint with and renders the
 * front face from one account's selected counters. When the setting allows, it also renders a back
 * face listing each account that has a balance. It writes the faces as PNGs into isolated storage
 * and then points the tile at them. The constructor only fills static fields, so every instance
 * shares the latest trial flag and titles, and the completion event is static as well. Each face
 * is a 173 by 173 bitmap built by rendering TextBlocks and Images at fixed pixel positions.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Microsoft.Phone.Shell;

using ImageTools;
using ImageTools.IO.Png;
using System.IO.IsolatedStorage;
using System.Windows.Controls;


namespace braravex.w7p.mtsbalance
{
    public class TileUpdater
    {
        public delegate void TileGenerated();

        /// <summary>
        /// Raised at the end of each RegenerateTiles call, on both the reset path and the drawing
        /// path. Because it is static, handlers stay attached across instances.
        /// </summary>
        public static event TileGenerated OnTileGeneratedComplete;

        /// <summary>
        /// Both images sit under /Shared/ShellContent, which the phone reads tile images from
        /// through isostore: URIs. SetTileData builds those URIs from these same constants.
        /// </summary>
        private const string frontTileImage = "/Shared/ShellContent/fronttileimage.png";
        private const string backTileImage = "/Shared/ShellContent/backtileimage.png";

        private static FontFamily fontFamily = new FontFamily("Segoe WP");

        private static Size tileSize=new Size(173,173);

        /// <summary>
        /// Assigned at the start of RegenerateTiles. The text helpers paint with it, so they depend
        /// on that call having run first.
        /// </summary>
        private static SolidColorBrush fontForegroundWhite;

            private static bool IsTrial;
            private static string AppTitle;
            private static string DemoString;

        /// <summary>
        /// Overwrites the shared static settings, so the values also apply to instances created
        /// earlier.
        /// </summary>
        public TileUpdater(bool isTrial,string appTitle,string demoString)
        {
            TileUpdater.IsTrial = isTrial;
            TileUpdater.AppTitle = appTitle;
            TileUpdater.DemoString = demoString;
        }

        private void MakeBigText(WriteableBitmap bm,string text,int x,int y)
        {
            TextBlock textBlock = new TextBlock { Text = text, FontSize = 32, Foreground = fontForegroundWhite, FontFamily = fontFamily }; 
            TranslateTransform translateTransform = new TranslateTransform { X = x, Y = y };  
            bm.Render(textBlock, translateTransform);
        }

        private void MakeBigSemiBoldText(WriteableBitmap bm, string text, int x, int y)
        {
            TextBlock textBlock = new TextBlock { Text = text, FontSize = 32, Foreground = fontForegroundWhite, FontFamily = fontFamily,FontWeight=FontWeights.SemiBold };
            TranslateTransform translateTransform = new TranslateTransform { X = x, Y = y };       
            bm.Render(textBlock, translateTransform);
        }

        private void MakeSmallText(WriteableBitmap bm, string text, int x, int y)
        {
            TextBlock textBlock = new TextBlock { Text = text, FontSize = 20, Foreground = fontForegroundWhite, FontFamily = fontFamily }; ;
            TranslateTransform translateTransform = new TranslateTransform { X = x, Y = y };           
            bm.Render(textBlock, translateTransform);
        }

        /// <summary>
        /// Works like the small text helper but semibold. It returns the rendered width in whole
        /// pixels so the caller can place text after it.
        /// </summary>
        private int MakeSmallSemiBoldText(WriteableBitmap bm, string text, int x, int y)
        {
            TextBlock textBlock = new TextBlock { Text = text, FontSize = 20, Foreground = fontForegroundWhite, FontFamily = fontFamily,FontWeight=FontWeights.SemiBold };
            TranslateTransform translateTransform = new TranslateTransform { X = x, Y = y };
            bm.Render(textBlock, translateTransform);

            return (int)textBlock.ActualWidth;
        }

        /// <summary>
        /// Scales first and then translates, so (x, y) is the icon's top-left corner in tile pixels
        /// whatever the scale. At 0.6 the icon is drawn at 60% of its source size.
        /// </summary>
        private void DrawIcon(WriteableBitmap bm, string icon, int x, int y,double scale)
        {
            Image image = new Image
            {
                Source = new BitmapImage(new Uri(icon, UriKind.Relative))
                
            };

            ScaleTransform scaleTransform = new ScaleTransform
            {
                ScaleX = scale,
                ScaleY = scale
            };

            TranslateTransform translateTransform = new TranslateTransform
            {
                X = x,
                Y = y
            };

            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(scaleTransform);
            transformGroup.Children.Add(translateTransform);

            bm.Render(image, transformGroup);
        }

        public void RegenerateTiles(BalanceInfo bi)
        {
            // Created on every call, before any drawing, because every text helper paints with it.
            fontForegroundWhite = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

            // Without an account the tile is reset to the packaged background with the app title.
            // The back face is cleared with empty text and an empty relative Uri.
            if (bi == null)
            {
                ShellTile tileToUpdate = ShellTile.ActiveTiles.First();
                if (null != tileToUpdate)
                {
                    StandardTileData tileData = new StandardTileData
                        {
                            BackgroundImage = new Uri("appdata:background.png"),
                            BackBackgroundImage = new Uri(string.Empty,UriKind.Relative),
                            Title =AppTitle,
                            BackContent = string.Empty,
                            BackTitle = string.Empty
                        };

                    tileToUpdate.Update(tileData);
                }
            }

            else
            {
                // The order matters: both PNGs must be written before SetTileData gives their
                // isostore URIs to the tile.
                GenerateFrontTile(bi);
                if (App.AppSettings.BacktileEnabled)
                    GenerateBackTile();
                SetTileData();
            }

            if (OnTileGeneratedComplete != null)
            {
                OnTileGeneratedComplete();
            }
        }

        /// <summary>
        /// Draws the front face from the account's selected counters and saves it as a PNG in
        /// isolated storage.
        /// </summary>
        private void GenerateFrontTile(BalanceInfo bi)
        {

             // One less than the number of selected counters, so 0 means a single counter and -1
             // means none.
             int count = bi.Counters.Where(c => c.IsSelected).Count()-1;

            WriteableBitmap bm = new WriteableBitmap((int)tileSize.Width, (int)tileSize.Height);

            int offset = 31; //offset for small counters

            // vertical offset
            int y = 17;

            int row = 0;


            // Centres the content vertically by count. One counter starts at y 60, two or three at
            // 34, and four or more, or none, at 17.
            switch (count)
            {
                case 0:
                    y += 43;
                    break;
                case 1:
                case 2:
                    y += 17;
                    break;
                default:
                    break;
            }

                //draw counters
                foreach (Counter c in bi.Counters.Where(c => c.IsSelected))
                {


                    // The balance row has a full-size icon at x 13 and 32 px semibold text at x
                    // 57, raised 4 px. Moving y down 19 makes the next small-counter line land 50
                    // px lower once the 31 px offset is added.
                    if (c.CounterType == CounterTypeEnum.Balance)
                    {
                        DrawIcon(bm, c.CounterTileIcon, 13, y, 1);
                        MakeBigSemiBoldText(bm, bi.Balance.ToString(), 57, y-4);

                        y += 19;
                    }
                    else
                        if (!IsTrial)
                        {
                            // Small counters sit in two columns, 74 px apart, at 15 and 89. Only
                            // the left column (row 0) moves down by offset, so each pair shares a
                            // line. For example, with y at 36 the first counter goes to 67 and the
                            // second stays at 67.
                            DrawIcon(bm, c.CounterTileIcon, 15 + row * 74, y=y+offset*(1-row), 0.6);
                            // Values sit 25 px to the right of their scaled icon and 3 px above
                            // its top edge. In trial mode only the balance row is drawn.
                            MakeSmallText(bm, c.CurrentValue.ToString(), 40 + row * 74, y-3);
                            row++;

                            // Resets after the right column so that the next counter opens a new
                            // line.
                            if (row == 2)
                                row = 0;
                        }
                }

                // draw date/fixed text
                if (count<5 && !IsTrial)
                {
                    // The footer at y 139 appears only when at most five counters are selected and
                    // outside trial mode. It shows either the last reload's 24-hour time at x 114
                    // or the app title at x 12.
                    if (App.AppSettings.ShowRefreshDateOnTile)
                    {
                        MakeSmallText(bm, bi.LastReload.ToString("HH:mm"), 114, 139);
                    }
                    else
                    {
                        MakeSmallText(bm, AppTitle, 12, 139);
                    }
                }
     
            // Commits the queued Render calls to the pixel buffer before ToImage reads the pixels.
            bm.Invalidate();

            using (IsolatedStorageFile oStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // CreateFile replaces any earlier image at the same path, so each run overwrites
                // the previous face.
                IsolatedStorageFileStream oFileStream = oStore.CreateFile(frontTileImage);

                PngEncoder encoder = new PngEncoder();
                // ToImage converts the bitmap into an ImageTools image so that PngEncoder can
                // write it to the stream.
                encoder.Encode(bm.ToImage(), oFileStream);

                oFileStream.Flush();
                oFileStream.Close();
            }
        }

        private void GenerateBackTile()
        {

            // Accounts whose Balance is int.MinValue are left out, and only the rest are listed.
            int count = App.ViewModel.BalanceInfos.Where(c => c.Balance != int.MinValue).Count();
            // With one account or none the method writes nothing and any file from an earlier run
            // stays. SetTileData checks the same count and then does not reference that file.
            if (count <= 1)
                return;

            WriteableBitmap bm = new WriteableBitmap((int)tileSize.Width, (int)tileSize.Height);

            int lineHeight = 30;

            int y = 8;

            int lineCount = 0;

            // Centres the list vertically. Two accounts start at y 53, three at 38, four at 23,
            // five at 16, and six or more at 8. With three accounts the rows fall at 38, 68 and
            // 98.
            switch (count)
            {
                case 2:
                    y += 45;
                    break;
                case 3:
                    y += 30;
                    break;
                case 4:
                    y += 15;
                    break;
                case 5:
                    y += 8;
                    break;
            }


               
               foreach (BalanceInfo b in App.ViewModel.BalanceInfos.Where(c => c.Balance != int.MinValue))
                {
      
                    DrawIcon(bm, "/mtsbalance;component/images/counters/balance.png", 12, y, 0.6);
                   // The balance is measured as it is drawn so that the title starts 8 px after
                   // it. A balance 40 px wide puts the title at x 87.
                   int balanceWidth = MakeSmallSemiBoldText(bm, b.Balance.ToString(), 39, y-2);
                   MakeSmallText(bm,b.Title , 47+balanceWidth, y-2);

                    y += lineHeight;
                    lineCount++;

                    // At most five rows are drawn, and later accounts are skipped.
                    if (lineCount == 5)
                        break;
                }

    
                // With five accounts the fifth row sits at y 136, next to the footer's 139. The
                // footer is therefore drawn only for up to four accounts, and never in trial mode.
                if (count<5 && !IsTrial)
                {
                    MakeSmallText(bm, AppTitle, 12, 139);
                }
    

            bm.Invalidate();

            using (IsolatedStorageFile oStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Uses the same encoding as the front face, written to the back image path.
                IsolatedStorageFileStream oFileStream = oStore.CreateFile(backTileImage);

                PngEncoder encoder = new PngEncoder();
                encoder.Encode(bm.ToImage(), oFileStream);

                oFileStream.Flush();
                oFileStream.Close();
            }
        }

        private void SetTileData()
        {
                // A trial tile carries the demo label as its title. Otherwise the title is empty
                // and the tile shows only the drawn image.
                string tileTitle = (IsTrial) ? DemoString : string.Empty;
                // Updates the first active tile, which is the app's primary tile, whichever
                // account was drawn.
                ShellTile tileToUpdate = ShellTile.ActiveTiles.First();
                if (null != tileToUpdate)
                {
                    StandardTileData tileData;
                    // The back image is used only for more than one account with a balance, as
                    // GenerateBackTile counts them, with the setting on. Otherwise an empty
                    // relative Uri removes the back face.
                    if (App.ViewModel.BalanceInfos.Where(c => c.Balance != int.MinValue).Count()>1 && App.AppSettings.BacktileEnabled)
                    {
                        tileData = new StandardTileData
                        {
                            BackgroundImage = new Uri(string.Format("isostore:{0}", frontTileImage)),
                            BackBackgroundImage = new Uri(string.Format("isostore:{0}", backTileImage)),
                            Title = tileTitle,
                        };
                    }
                    else
                    {
                        tileData = new StandardTileData
                        {
                            BackgroundImage = new Uri(string.Format("isostore:{0}", frontTileImage)),
                            BackBackgroundImage = new Uri(string.Empty, UriKind.Relative),
                            Title = tileTitle,
                        };
                    
                    }

                    tileToUpdate.Update(tileData);
            }



        }
    }
}
