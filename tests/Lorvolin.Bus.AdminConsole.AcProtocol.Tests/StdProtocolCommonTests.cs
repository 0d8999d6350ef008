/*
 * Tests the image response path of StdProtocolCommon through a small subclass that sends a GET to
 * a local HttpTestServer. GetImage builds the request with CreateBaseWebRequest and sends it with
 * either SendRequest or SendRequestOutSeg, and the test runs both. A 3 by 2 PNG with one red pixel
 * must come back decoded with the same size and pixel, while a text body must give 2002 and no
 * image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using Xunit;

namespace Lorvolin.Bus.AdminConsole.AcProtocol.Tests
{
    public class StdProtocolCommonTests
    {
        /// <summary>A web protocol as a derived protocol class builds one on StdProtocolCommon.</summary>
        private class ImageProtocol : StdProtocolCommon
        {
            public ImageProtocol(int nPortNo)
                : base(Uri.UriSchemeHttp, IPAddress.Loopback, nPortNo, 5000, "", "")
            {
            }

            public int GetImage(string strRelPath, ref WebResult webResult, bool bOutSeg = false)
            {
                WebRequest webReq = null;
                string strHttpResult = null;
                int nRet = CreateBaseWebRequest(BaseUri, PortNo, TimeoutSend, strRelPath, ref webReq);
                // A failed request build returns its code without sending; otherwise bOutSeg
                // chooses SendRequestOutSeg, whose HTTP result string is discarded, or
                // SendRequest.
                return (200 != nRet) ? nRet
                    : bOutSeg ? SendRequestOutSeg(webReq, ResponseTypes.Image, ref webResult, ref strHttpResult)
                    : SendRequest(webReq, ResponseTypes.Image, ref webResult);
            }
        }

        [Fact]
        public void SendRequestTurnsAnImageResponseIntoTheImage()
        {
            byte[] png;
            using (var bitmap = new Bitmap(3, 2))
            using (var stream = new MemoryStream())
            {
                // Red at (1, 1) is the pixel checked after decoding, so a blank or transposed
                // image fails.
                bitmap.SetPixel(1, 1, Color.Red);
                bitmap.Save(stream, ImageFormat.Png);
                png = stream.ToArray();
            }
            // Only /snapshot.png gets the PNG bytes; any other target gets a 200 with a text body.
            using (var server = new HttpTestServer(request => request.Target == "/snapshot.png" ? new HttpTestServer.Reply(200) { Body = png }
                : new HttpTestServer.Reply(200, "not an image")))
            {
                foreach (bool bOutSeg in new[] { false, true })
                {
                    WebResult webResult = null;
                    Assert.Equal(200, new ImageProtocol(server.Port).GetImage("/snapshot.png", ref webResult, bOutSeg));

                    Assert.Equal(200, webResult.StatusCode);
                    Assert.Equal(new Size(3, 2), webResult.ResponseImage.Size);
                    Assert.Equal(Color.Red.ToArgb(), ((Bitmap)webResult.ResponseImage).GetPixel(1, 1).ToArgb());

                    // a body that is no image is an error, not an exception
                    webResult = null;
                    Assert.Equal(2002, new ImageProtocol(server.Port).GetImage("/text", ref webResult, bOutSeg));
                    Assert.Null(webResult.ResponseImage);
                }
                // The first recorded request is the image request from the SendRequest pass.
                Assert.Equal("/snapshot.png", server.Requests[0].Target);
            }
        }
    }
}
