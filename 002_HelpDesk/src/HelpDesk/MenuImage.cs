using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    /// <summary>
    /// Creates an HttpHandler that colorizes round tabs image to the color defined for the current instance.
    /// </summary>
    public class MenuImage : IHttpHandler, System.Web.SessionState.IReadOnlySessionState
    {
        /// <summary>
        /// Application-state key prefix. One colorized image is stored per instance, for example
        /// "MenuBgImage3".
        /// </summary>
        private const string MENUBGIMAGE = "MenuBgImage";

        public void ProcessRequest(HttpContext context)
        {
            HttpResponse response = context.Response;
            HttpRequest request = context.Request;

            response.ContentType = "image/png";
            // Browsers may keep the image privately for one day.
            response.Cache.SetCacheability(HttpCacheability.Private);
            response.Cache.SetMaxAge(new TimeSpan(1, 0, 0, 0));
            response.Cache.SetExpires(DateTime.Now.AddDays(1));

            // The default tab color needs no remapping, so the stock file is sent as is.
            if (Settings.MenuBarTabColor.ToUpper() == "D5783A") // default color
            {
                response.WriteFile(request.MapPath("images/tab-round.png"));
                return;
            }

            // This part colorize the round tabs image to the color defined for the current instance 
            // and stores the result in the app storage for reuse.

            int instanceId = Instance.CurrentInstanceID;
            
            // load stored colorized image if any
            if (context.Application[MENUBGIMAGE + instanceId ] != null)
            {
                // Bytes built by an earlier request for this instance are reused.
                byte[] b = context.Application[MENUBGIMAGE + instanceId] as byte[];
                response.OutputStream.Write(b, 0, b.Length);
                return;
            }

            // create a color-remapped image
            Bitmap image = new Bitmap(request.MapPath("images/tab-round.png"));

            ColorMap[] colorMap = new ColorMap[1];
            colorMap[0] = new ColorMap();
            // Only pixels exactly equal to the default color are replaced. Other shades keep their
            // colors.
            colorMap[0].OldColor = ColorTranslator.FromHtml("#D5783A");
            colorMap[0].NewColor = ColorTranslator.FromHtml("#" + Settings.MenuBarTabColor);

            ImageAttributes attr = new ImageAttributes();
            attr.SetRemapTable(colorMap);

            Rectangle rect = new Rectangle(0, 0, image.Width, image.Height);
            Graphics gr = Graphics.FromImage(image);
            // Draws the bitmap onto itself through the remap table, recoloring it in place.
            gr.DrawImage(image, rect, 0, 0, rect.Width, rect.Height, GraphicsUnit.Pixel, attr);

            // convert result image into array of bytes
            MemoryStream ms = new MemoryStream();
            image.Save(ms, ImageFormat.Png);
            image.Dispose();
            ms.WriteTo(response.OutputStream);

            // store compiled image into the app storage for reuse
            byte[] bytes = new byte[ms.Length];
            // Save leaves the position at the end. It must be rewound before reading, while
            // WriteTo above ignores the position.
            ms.Position = 0;
            ms.Read(bytes, 0, (int)ms.Length);
            context.Application[MENUBGIMAGE + instanceId] = bytes;
        }

        /// <summary>
        /// ASP.NET may reuse one instance across requests, since the handler keeps no per-request
        /// fields.
        /// </summary>
        public bool IsReusable
        {
            get { return true; }
        }
    }
}
