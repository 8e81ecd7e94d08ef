/*
 * Serves the session's captcha code as a PNG image. It reuses the code already stored in the
 * session, or creates and stores a six-character one. It then draws the code over random
 * light-gray lines on a 160x50 white bitmap, using random bytes for both the lines and each
 * character's vertical jitter.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using System.Web.SessionState;
using HelpDesk.BusinessLayer;

namespace HelpDesk
{
    /// <summary>
    /// Draws the code kept in Session["CaptchaImageText"] (the forms that check it store it there)
    /// as a PNG; makes a new code first when the session holds none.
    /// </summary>
    public class CaptchaImage : IHttpHandler, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            string code = context.Session["CaptchaImageText"] as string;
            if (string.IsNullOrEmpty(code))
            {
                // Stored at once, so a later check of the session value matches what this image
                // shows.
                code = CryptoUtils.GenerateRandomCode(6);
                context.Session["CaptchaImageText"] = code;
            }

            // Sixty bytes cover every index the line loop reads (i, i+20, i+40 and (i+7)%60 for i
            // up to 19); the first bytes also give each character a 0-9 pixel drop.
            byte[] noise = new byte[60];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(noise);

            using (var bitmap = new Bitmap(160, 50))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 24, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.White);
                for (int i = 0; i < 20; i++)
                    g.DrawLine(Pens.LightGray, noise[i] % 160, noise[i + 20] % 50, noise[i + 40] % 160, noise[(i + 7) % 60] % 50);
                for (int i = 0; i < code.Length; i++)
                    g.DrawString(code[i].ToString(), font, Brushes.Black, 8 + i * 24, 8 + noise[i] % 10);

                using (var stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    context.Response.ContentType = "image/png";
                    context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                    context.Response.BinaryWrite(stream.ToArray());
                }
            }
        }

        public bool IsReusable
        {
            get { return true; }
        }
    }
}
