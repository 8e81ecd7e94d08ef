/*
 * Serves a JPEG thumbnail of a stored attachment chosen by the FileID query value. The first
 * request for an ID loads the attachment for the current instance, scales it to fit 100×100 with
 * CreateThumbnail and caches the JPEG bytes with a ten-minute sliding expiration; later requests
 * rebuild the bitmap from those bytes. An unparseable ID, a missing attachment or data that cannot
 * be read as an image all end in a 404 through ErrorResult. Successful responses are marked
 * publicly cacheable for ten days.
 */
using HelpDesk.BusinessLayer;
using NorviNix;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace HelpDesk
{
    /// <summary>
    /// usage: imgthumbnail.ashx?FileID=1
    /// </summary>
    public class imgthumbnail : IHttpHandler
    {
        /// <summary>
        /// _fileID is per-request state; IsReusable returns false, so ASP.NET does not reuse one
        /// handler object across requests.
        /// </summary>
        private int _fileID;

        public void ProcessRequest(HttpContext context)
        {
            HttpResponse response = context.Response;
            HttpRequest request = context.Request;

            // parse file ID
            if (!int.TryParse(request.QueryString["FileID"], out _fileID))
            {
                ErrorResult(response);
                return;
            }

            Bitmap thumbnail;
            // The cache key holds the instance, so a thumbnail is served from the cache only to the
            // instance whose attachment it was made from.
            string cacheKey = "Thumbnail" + Instance.CurrentInstanceID + "_" + _fileID;
            if (HttpRuntime.Cache[cacheKey] == null)
            {
                FileAttachment fileAttachment = Attachments.GetAttachment(_fileID, Instance.CurrentInstanceID);

                // check DB
                if (fileAttachment == null)
                {
                    ErrorResult(response);
                    return;
                }

                // create thumbnail
                thumbnail = CreateThumbnail(fileAttachment.FileData, 100, 100);

                // CreateThumbnail returns null when the bytes cannot be decoded as an image, which
                // is answered like a missing file.
                if (thumbnail == null)
                {
                    ErrorResult(response);
                    return;
                }

                // save to cache
                MemoryStream memoryStream = new MemoryStream();
                // The JPEG bytes rather than the Bitmap are cached, so each hit decodes a fresh
                // Bitmap this request can dispose without affecting others.
                thumbnail.Save(memoryStream, ImageFormat.Jpeg);
                HttpRuntime.Cache.Add(
                  cacheKey, 
                  memoryStream.ToArray(),
                  null,
                  System.Web.Caching.Cache.NoAbsoluteExpiration,
                  new System.TimeSpan(0, 10, 0),
                  System.Web.Caching.CacheItemPriority.Normal,
                  null);
            }
            else
            {
                // we got our thumbnail in cache, use it
                MemoryStream memoryStream = new MemoryStream((byte[])HttpRuntime.Cache[cacheKey]);
                thumbnail = new Bitmap(memoryStream);
            }

            // set cache control
            response.Cache.SetExpires(System.DateTime.Now.AddDays(10));
            response.Cache.SetCacheability(System.Web.HttpCacheability.Public);
            response.Cache.SetValidUntilExpires(false);

            //response
            response.ContentType = "image/jpeg";
            // Inline disposition lets the browser display the image, with a suggested name such as
            // thumbnail42.jpg for FileID 42.
            response.AppendHeader("Content-Disposition", "inline;filename=\"thumbnail" + _fileID + ".jpg\";");
            thumbnail.Save(response.OutputStream, ImageFormat.Jpeg);

            // clean up
            thumbnail.Dispose();
        }

        private void ErrorResult(HttpResponse response)
        {
            // Drops anything already buffered and ends the response with status 404 and no body.
            response.Clear();
            response.StatusCode = 404;
            response.End();
        }

        public bool IsReusable
        {
            get { return false; }
        }

        private static Bitmap CreateThumbnail(byte[] imgData, int lnWidth, int lnHeight)
        {
            Bitmap bmpOut = null;
            try
            {
                MemoryStream memoryStream = new MemoryStream();
                memoryStream.Write(imgData, 0, imgData.Length);
                // The bitmap reads from the stream while it is in use, so the stream is closed only
                // after the bitmap is disposed.
                Bitmap srcImage = new Bitmap(memoryStream);

                decimal lnRatio;
                int lnNewWidth = 0;
                int lnNewHeight = 0;

                //*** If the image is smaller than a thumbnail just return it
                if (srcImage.Width < lnWidth && srcImage.Height < lnHeight)
                    return new Bitmap(srcImage);

                // Sources smaller than the box in both dimensions were copied unscaled just above.
                // Otherwise the longer side becomes 100 and the other shrinks by the same ratio,
                // truncated: 400×300 gives ratio 0.25 and 100×75, 300×400 gives 75×100, and a
                // square lands here as 100×100.
                if (srcImage.Width > srcImage.Height)
                {
                    lnRatio = (decimal)lnWidth / srcImage.Width;
                    lnNewWidth = lnWidth;
                    lnNewHeight = (int)(srcImage.Height * lnRatio);
                }
                else
                {
                    lnRatio = (decimal)lnHeight / srcImage.Height;
                    lnNewHeight = lnHeight;
                    lnNewWidth = (int)(srcImage.Width * lnRatio);
                }

                // The canvas is filled white before drawing so transparent source areas come out
                // white in the JPEG; bicubic interpolation smooths the downscale.
                bmpOut = new Bitmap(lnNewWidth, lnNewHeight);
                Graphics g = Graphics.FromImage(bmpOut);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bicubic;
                g.FillRectangle(Brushes.White, 0, 0, lnNewWidth, lnNewHeight);
                g.DrawImage(srcImage, 0, 0, lnNewWidth, lnNewHeight);

                srcImage.Dispose();
                memoryStream.Close();
            }
            catch
            {
                // Any failure while decoding or drawing makes the method return null instead of
                // throwing.
                return null;
            }

            return bmpOut;
        }
    }
}
