/*
 * Signs a PDF in two steps around an external signer. First it stamps seal images, reserves a
 * signature field, writes a temp file and returns the bytes to sign. Later it wraps the returned
 * RSA signature and certificate in a PKCS#7 and writes that into the reserved space. The placement
 * helpers work out seal positions for fixed coordinates, a cross-page seal cut into strips, or
 * keyword matches, and all of them feed GetPlacesBytesToSign. The embed step needs the temp file
 * and the embedHash string from the first step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.util;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using UglyToad.PdfPig.Content;
using Image = iTextSharp.text.Image;
using Rectangle = iTextSharp.text.Rectangle;

namespace HenryPDFLib
{
    /// <summary>
    /// 分步签章：先盖章并取待签名数据，签名后再嵌入签名值（二维码签章和UKey签章共用）
    /// </summary>
    public static class UkeyHrSign
    {
        /// <summary>
        /// 签名值预留长度（字节）
        /// </summary>
        private const int ContentsSize = 8192;

        /// <summary>
        /// 印章位置：页码、左下角坐标（磅）和印章图片
        /// </summary>
        internal class SealPlace
        {
            /// <summary>
            /// Page numbers start at 1. x and y are the image's lower-left corner in PDF points,
            /// with the y axis pointing up.
            /// </summary>
            public int page;
            public float x;
            public float y;
            /// <summary>
            /// GetPagePlaces and GetKeyPlaces reuse one scaled image for every place they produce.
            /// </summary>
            public Image img;
        }

        /// <summary>
        /// 普通盖章、连续盖章：取待签名数据
        /// </summary>
        public static string GetBytesToSign(string pdfPath, string tempFile, string seal_img, List<int> pages, float x, float y, ref string embedHash, ref string extraInfo)
        {
            return GetPlacesBytesToSign(pdfPath, tempFile, reader => GetPagePlaces(reader, seal_img, pages, x, y), ref embedHash, ref extraInfo);
        }

        /// <summary>
        /// 骑缝章：取待签名数据
        /// </summary>
        public static string GetQFBytesToSign(string pdfPath, string tempFile, string seal_img, ref string embedHash, ref string extraInfo)
        {
            return GetPlacesBytesToSign(pdfPath, tempFile, reader => GetQFPlaces(reader, seal_img), ref embedHash, ref extraInfo);
        }

        /// <summary>
        /// 关键字盖章：取待签名数据
        /// </summary>
        public static string GetKeyBytesToSign(string pdfPath, string tempFile, string seal_img, string keyWords, ref string embedHash, ref string extraInfo)
        {
            // The reader is not used here. The keyword search reopens pdfPath with PdfPig.
            return GetPlacesBytesToSign(pdfPath, tempFile, reader => GetKeyPlaces(pdfPath, seal_img, keyWords), ref embedHash, ref extraInfo);
        }

        /// <summary>
        /// 印章图片，大小为像素的3/4磅
        /// </summary>
        private static Image ScaleSeal(Image img)
        {
            // For example, a 200×200 pixel seal is drawn at 150×150 points.
            img.ScaleAbsolute(img.Width * 3 / 4, img.Height * 3 / 4);
            return img;
        }

        /// <summary>
        /// 各页(x, y)处的印章位置，x、y为距页面左上角的磅数
        /// </summary>
        internal static List<SealPlace> GetPagePlaces(PdfReader reader, string seal_img, List<int> pages, float x, float y)
        {
            Image img = ScaleSeal(Image.GetInstance(seal_img));
            List<SealPlace> places = new List<SealPlace>();
            foreach (int page in pages)
            {
                // A page outside 1..NumberOfPages throws. GetPlacesBytesToSign turns the message
                // into extraInfo.
                if (page < 1 || page > reader.NumberOfPages)
                {
                    throw new ArgumentException("页码超出范围！");
                }
                Rectangle size = reader.GetPageSize(page);
                // Converts the top-left offset to PDF's upward y axis by subtracting the image
                // height so the image's top edge lands y points below the page top. Example: Top
                // 842, y 100 and a 150-point image give a bottom edge at 592.
                places.Add(new SealPlace() { page = page, x = size.Left + x, y = size.Top - y - img.ScaledHeight, img = img });
            }
            return places;
        }

        /// <summary>
        /// 骑缝章位置：印章按页数竖切，第i条在第i页右边缘、垂直居中
        /// </summary>
        internal static List<SealPlace> GetQFPlaces(PdfReader reader, string seal_img)
        {
            List<SealPlace> places = new List<SealPlace>();
            int count = reader.NumberOfPages;
            using (Bitmap seal = new Bitmap(seal_img))
            {
                for (int i = 0; i < count; i++)
                {
                    // Integer bounds split the width without gaps or overlaps. For example, a
                    // 300-pixel-wide seal on 4 pages gives strips starting at 0, 75, 150 and 225,
                    // with the last strip ending at 300.
                    int left = seal.Width * i / count;
                    System.Drawing.Rectangle part = new System.Drawing.Rectangle(left, 0, seal.Width * (i + 1) / count - left, seal.Height);
                    using (Bitmap strip = seal.Clone(part, PixelFormat.Format32bppArgb))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Each strip is re-encoded as PNG bytes so Image.GetInstance can load it
                        // from memory with its 32-bit ARGB alpha kept.
                        strip.Save(ms, ImageFormat.Png);
                        Image img = ScaleSeal(Image.GetInstance(ms.ToArray()));
                        Rectangle size = reader.GetPageSize(i + 1);
                        // The strip's right edge sits on the page's right edge, and the strip is
                        // centred between Bottom and Top.
                        places.Add(new SealPlace() { page = i + 1, x = size.Right - img.ScaledWidth, y = (size.Bottom + size.Top - img.ScaledHeight) / 2, img = img });
                    }
                }
            }
            return places;
        }

        /// <summary>
        /// 关键字盖章位置：印章中心对准每处关键字的中心
        /// </summary>
        internal static List<SealPlace> GetKeyPlaces(string pdfPath, string seal_img, string keyWords)
        {
            // This is checked before whitespace is stripped, so a keyword made only of whitespace
            // is rejected here instead of becoming an empty search string.
            if (string.IsNullOrWhiteSpace(keyWords))
            {
                throw new ArgumentException("关键字为空！");
            }
            //页面文字不含空白，关键字也按去掉空白后比较
            keyWords = new string(keyWords.Where(c => !char.IsWhiteSpace(c)).ToArray());
            Image img = ScaleSeal(Image.GetInstance(seal_img));
            List<SealPlace> places = new List<SealPlace>();
            // PdfPig opens the file separately from the iTextSharp reader, and page.Number gives
            // the 1-based page number.
            using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(pdfPath))
            {
                foreach (Page page in document.GetPages())
                {
                    StringBuilder text = new StringBuilder();
                    // owners runs parallel to text: entry k is the letter that produced character
                    // k. That lets a match index map back to letters even when one letter holds
                    // several characters.
                    List<Letter> owners = new List<Letter>();
                    foreach (Letter letter in page.Letters)
                    {
                        foreach (char c in letter.Value.Where(c => !char.IsWhiteSpace(c)))
                        {
                            text.Append(c);
                            owners.Add(letter);
                        }
                    }
                    string pageText = text.ToString();
                    // Searching resumes after the end of each match, so matches never overlap. For
                    // example, the keyword "aa" in "aaa" matches only at position 0.
                    for (int i = pageText.IndexOf(keyWords); i >= 0; i = pageText.IndexOf(keyWords, i + keyWords.Length))
                    {
                        Letter first = owners[i];
                        Letter last = owners[i + keyWords.Length - 1];
                        // The horizontal centre spans from the first letter's left edge to the
                        // last letter's right edge. The vertical centre uses only the first
                        // letter, so a keyword that wraps to the next line is centred on its first
                        // line.
                        float centerX = (float)(first.BoundingBox.Left + last.BoundingBox.Right) / 2;
                        float centerY = (float)(first.BoundingBox.Bottom + first.BoundingBox.Top) / 2;
                        // Every match on every page becomes a place, and the first one becomes the
                        // signature field.
                        places.Add(new SealPlace() { page = page.Number, x = centerX - img.ScaledWidth / 2, y = centerY - img.ScaledHeight / 2, img = img });
                    }
                }
            }
            // Finding no match anywhere is an error, and its message reaches the caller through
            // extraInfo.
            if (places.Count == 0)
            {
                throw new ArgumentException("未找到关键字！");
            }
            return places;
        }

        /// <summary>
        /// 盖章并预留签名域（增量保存到tempFile），返回待签名数据（base64），embedHash为嵌入所需的摘要和时间
        /// </summary>
        internal static string GetPlacesBytesToSign(string pdfPath, string tempFile, Func<PdfReader, List<SealPlace>> getPlaces, ref string embedHash, ref string extraInfo)
        {
            try
            {
                PdfReader reader = new PdfReader(pdfPath);
                // All places are computed from the reader before anything is written to tempFile.
                List<SealPlace> places = getPlaces(reader);
                // For example, GetBytesToSign called with an empty page list reaches this check.
                if (places.Count == 0)
                {
                    throw new ArgumentException("未指定盖章页码！");
                }
                using (FileStream fs = new FileStream(tempFile, FileMode.Create))
                {
                    // Append mode with no temp directory keeps the original bytes, so existing
                    // signatures stay valid while the new one covers the whole file.
                    PdfStamper stamper = PdfStamper.CreateSignature(reader, fs, '\0', null, true);
                    //第一个位置为签名域外观，其余位置画在各页上
                    foreach (SealPlace place in places.Skip(1))
                    {
                        // The matrix scales the image to its scaled size and moves it to (x, y).
                        // These images are drawn into the page content before hashing, so they
                        // fall inside the signed byte range.
                        stamper.GetOverContent(place.page).AddImage(place.img, place.img.ScaledWidth, 0, 0, place.img.ScaledHeight, place.x, place.y);
                    }
                    SealPlace first = places[0];
                    PdfSignatureAppearance sap = stamper.SignatureAppearance;
                    // A null field name lets iTextSharp generate one.
                    sap.SetVisibleSignature(new Rectangle(first.x, first.y, first.x + first.img.ScaledWidth, first.y + first.img.ScaledHeight), first.page, null);
                    sap.Acro6Layers = true;
                    // An empty Layer2Text keeps the default signer text out, so only the seal
                    // image shows in the field.
                    sap.Layer2Text = "";
                    sap.Image = first.img;
                    // The detached PKCS#7 subfilter matches the signature EmbedSignature builds,
                    // and the dictionary records the same SignDate that goes into embedHash.
                    sap.CryptoDictionary = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached) { Date = new PdfDate(sap.SignDate) };
                    NullValueDictionary<PdfName, int> exclusions = new NullValueDictionary<PdfName, int>();
                    // The reserved space holds hex: 8192 bytes need 16384 hex digits, plus 2 for
                    // the angle brackets, so 16386 bytes in the file.
                    exclusions[PdfName.Contents] = ContentsSize * 2 + 2;
                    // PreClose fixes the file layout with the gap for /Contents, so the byte range
                    // is final before it is hashed.
                    sap.PreClose(exclusions);
                    IDigest digest = DigestUtilities.GetDigest("SHA256");
                    Stream range = sap.RangeStream;
                    byte[] buf = new byte[8192];
                    int n;
                    // Feeds everything except the /Contents gap into SHA-256 in 8 KB chunks.
                    while ((n = range.Read(buf, 0, buf.Length)) > 0)
                    {
                        digest.BlockUpdate(buf, 0, n);
                    }
                    byte[] hash = DigestUtilities.DoFinal(digest);
                    // Builds the DER authenticated attributes from the digest and the sign time.
                    // These bytes, not the document hash, are what the external key signs.
                    byte[] toSign = PdfPkcs7.GetAuthenticatedAttributeBytes(hash, sap.SignDate, null);
                    PdfDictionary contents = new PdfDictionary();
                    // Fills the gap with a zeroed placeholder of the reserved size, which
                    // EmbedSignature later overwrites.
                    contents.Put(PdfName.Contents, new PdfString(new byte[ContentsSize]).SetHexWriting(true));
                    sap.Close(contents);
                    // Joins the base64 digest and SignDate ticks with '@' so EmbedSignature can
                    // rebuild the same attributes. Ticks keep the time exact to 100 ns.
                    embedHash = Convert.ToBase64String(hash) + "@" + sap.SignDate.Ticks;
                    return Convert.ToBase64String(toSign);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad page or a missing keyword, returns an empty string
                // with the message in extraInfo.
                extraInfo = ex.Message;
                return "";
            }
        }

        /// <summary>
        /// 把签名值和证书组成PKCS#7写入tempFile预留的签名域，另存为outPutPath
        /// </summary>
        /// <param name="sealsbase64">印章数据（保留，不写入文件）</param>
        public static bool EmbedSignature(string tempFile, string outPutPath, string embedHash, string p1PdfStr, string sealsbase64, string signature, string cert)
        {
            try
            {
                // BouncyCastle parses the certificate because the PdfPkcs7 constructor below takes
                // BouncyCastle certificates.
                X509Certificate signCert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(cert));
                byte[] sign = Convert.FromBase64String(signature);
                byte[] toSign = Convert.FromBase64String(p1PdfStr);
                //签名值须是该证书对待签名数据的签名
                ISigner verifier = SignerUtilities.GetSigner("SHA256withRSA");
                verifier.Init(false, signCert.GetPublicKey());
                verifier.BlockUpdate(toSign, 0, toSign.Length);
                // A mismatch returns false before tempFile is read or anything is written.
                if (!verifier.VerifySignature(sign))
                {
                    return false;
                }
                // hashTime[0] is the base64 digest and hashTime[1] is the ticks. A string without
                // '@' makes the index throw, and the catch turns that into false.
                string[] hashTime = embedHash.Split('@');
                PdfPkcs7 pkcs7 = new PdfPkcs7(null, new X509Certificate[] { signCert }, null, "SHA256", false);
                // The signature is supplied as raw RSA from outside, so no private key is needed
                // here.
                pkcs7.SetExternalDigest(sign, null, "RSA");
                // The digest and time must equal those that produced the signed bytes, or the
                // PKCS#7's signed attributes would not match the signature. The ticks are rebuilt
                // as local time.
                byte[] encoded = pkcs7.GetEncodedPkcs7(Convert.FromBase64String(hashTime[0]), new DateTime(long.Parse(hashTime[1]), DateTimeKind.Local));
                // The encoding must fit the 8192 bytes reserved by GetPlacesBytesToSign.
                if (encoded.Length > ContentsSize)
                {
                    return false;
                }
                //预留位置在最后一个签名域 /ByteRange 第一段之后的 "<" 处
                byte[] pdf = File.ReadAllBytes(tempFile);
                // Latin1 maps each byte to exactly one char, so match positions equal byte
                // offsets. The last match is the field added by the most recent append.
                MatchCollection ranges = Regex.Matches(Encoding.Latin1.GetString(pdf), @"/ByteRange\s*\[\s*(\d+)\s+(\d+)");
                // The second ByteRange number is the length of the first range, which ends right
                // before the '<' of /Contents, so adding 1 skips the '<'. For example, [0 1200
                // ...] puts the hex at offset 1201.
                int start = int.Parse(ranges[ranges.Count - 1].Groups[2].Value) + 1;
                byte[] hex = Encoding.ASCII.GetBytes(Convert.ToHexString(encoded));
                // Overwrites only the start of the placeholder, and any remaining placeholder
                // digits stay as they are.
                Array.Copy(hex, 0, pdf, start, hex.Length);
                // tempFile itself is not changed, and the result goes to outPutPath.
                File.WriteAllBytes(outPutPath, pdf);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
