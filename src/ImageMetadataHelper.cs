/*
 * Draws a metadata string into a box at the top right corner of a frame. It writes into the color
 * matrix when the frame has one and into the gray matrix otherwise. RenderMetadata copies that
 * region into a bitmap, lets Utils draw the text on it, loads the bitmap into a small matrix and
 * copies that back to the same spot. The bitmap and both matrices are kept in fields and reused
 * across calls without locking.
 */
using Dalledor.Imaging;
using Dalledor.Verify;
using Recar2.Algorithms;
using System;
using System.Drawing;

namespace Recar2
{
    sealed class ImageMetadataHelper
    {
        /// <summary>
        /// Gap in pixels between the box and the frame's top and right edges.
        /// </summary>
        private const int BorderSize = 5;

        private Bitmap _bmpMetaData;
        private ColorMatrix _colorMtxMetaData;
        private ColorMatrix _colorMtxMetaDataSmall;

        public void RenderMetadata(FrameInfo frameInfo, string metadata)
        {
            Argument.IsNotNull(frameInfo, nameof(frameInfo));
            Argument.IsNotNull(metadata, nameof(metadata));

            // Box size scales with frame width. If GetSimSizeOnImage gave 10 for a 1920 pixel
            // frame and metadata had 12 characters, width would be 120 and X = 1920 - 5 - 120 =
            // 1795, with Y fixed at 5.
            var metaDataHeight = Utils.GetHeight(frameInfo.GrayMatrix.Width);
            var metaDataX = frameInfo.GrayMatrix.Width - BorderSize - Convert.ToInt32(Utils.GetSimSizeOnImage(frameInfo.GrayMatrix.Width) * metadata.Length);
            var metaDataWidth = Convert.ToInt32(Utils.GetSimSizeOnImage(frameInfo.GrayMatrix.Width) * metadata.Length);
            var metaDataY = BorderSize;
            var rect = new Rectangle(metaDataX, metaDataY, metaDataWidth, metaDataHeight);

            // Empty metadata gives zero width, so nothing is drawn.
            if (rect.Width < 1 || rect.Height < 1)
            {
                return;
            }

            if (_bmpMetaData == null)
            {
                _bmpMetaData = new Bitmap(rect.Width, rect.Height);
            }
            else
            {
                // Recreated only when the box size changes, so consecutive frames share one
                // bitmap.
                if (_bmpMetaData.Width != rect.Width || _bmpMetaData.Height != rect.Height)
                {
                    _bmpMetaData.Dispose();
                    _bmpMetaData = new Bitmap(rect.Width, rect.Height);
                }
            }

            if (_colorMtxMetaDataSmall == null)
            {
                _colorMtxMetaDataSmall = new ColorMatrix();
            }

            if (frameInfo.ColorMatrix != null)
            {
                if (!frameInfo.ColorMatrix.FillBitmap(_bmpMetaData, rect))
                {
                    _bmpMetaData?.Dispose();
                    _bmpMetaData = frameInfo.ColorMatrix.CreateBitmap(rect);
                }

                Utils.AddMetaDataToImage(_bmpMetaData, metadata, frameInfo.ColorMatrix.Width);

                _colorMtxMetaDataSmall.Load(_bmpMetaData);

                _colorMtxMetaDataSmall.CopyTo(frameInfo.ColorMatrix, new Rectangle(0, 0, rect.Width, rect.Height), rect.X, rect.Y);
            }
            else
            {
                if (_colorMtxMetaData == null)
                {
                    _colorMtxMetaData = new ColorMatrix();
                }

                // A gray frame is first copied into a color matrix so the same bitmap path can be
                // used for it.
                frameInfo.GrayMatrix.CopyTo(_colorMtxMetaData);

                if (!_colorMtxMetaData.FillBitmap(_bmpMetaData, rect))
                {
                    _bmpMetaData?.Dispose();
                    _bmpMetaData = _colorMtxMetaData.CreateBitmap(rect);
                }

                Utils.AddMetaDataToImage(_bmpMetaData, metadata, frameInfo.GrayMatrix.Width);

                _colorMtxMetaDataSmall.Load(_bmpMetaData);

                _colorMtxMetaDataSmall.CopyTo(frameInfo.GrayMatrix, new Rectangle(0, 0, rect.Width, rect.Height), rect.X, rect.Y);
            }
        }
    }
}
