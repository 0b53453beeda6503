using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Garteria;

namespace DLPlayer
{
	/// <summary>
	/// The licence information of an ASF file, read from its header in the constructor: the Extended
	/// Content Encryption Object's DRM header (LAINFO, CID, ContentDistributor), else the Content
	/// Encryption Object's License URL. No DRM object gives an empty la_url; a broken header throws.
	/// </summary>
	public class AsfEncryptedFile
	{
		public class LaInfo
		{
			public string la_url;
			public string content_distributor;
			public string cid;
		}

		private static readonly Guid ASF_Content_Encryption_Object = new Guid("2211B3FB-BD23-11D2-B4B7-00A0C955FC6E");
		private static readonly Guid ASF_Extended_Content_Encryption_Object = new Guid("298AE614-2622-4C17-B935-DAE07EE9289C");

		private LaInfo info = new LaInfo();
		private string license_url;

		public AsfEncryptedFile(FileStream fs, long length)
		{
			AsfFile file = new AsfFile(fs, length, true);
			bool header_found = false;
			file.Parse((guid, size) => {
				header_found = true;
				return file.HeaderOnlyParser(guid, size, (id, body_size) => ReadHeaderObject(fs, id, body_size));
			}, 1);
			if (!header_found) {
				throw new Exception("header object not found");
			}
			if (String.IsNullOrEmpty(info.la_url)) {
				info.la_url = license_url;
			}
		}

		public LaInfo GetLaInfo()
		{
			return info;
		}

		private bool ReadHeaderObject(FileStream fs, Guid id, long size)
		{
			AsfReader body = new AsfReader(fs, size, "DRM object size error");
			if (id == ASF_Content_Encryption_Object) {
				// Secret Data, Protection Type and Key ID come before the License URL.
				for (int i = 0; i < 3; i++) {
					body.SkipBytes(ReadLength(body));
				}
				license_url = Encoding.ASCII.GetString(body.ReadBytes(ReadLength(body))).TrimEnd('\0');
			} else if (id == ASF_Extended_Content_Encryption_Object) {
				XElement header = XElement.Parse(Encoding.Unicode.GetString(body.ReadBytes(ReadLength(body))).TrimEnd('\0'));
				info.la_url = (string)header.Descendants("LAINFO").FirstOrDefault();
				info.cid = (string)header.Descendants("CID").FirstOrDefault();
				info.content_distributor = (string)header.Descendants("ContentDistributor").FirstOrDefault();
			}
			body.SkipToEnd();
			return true;
		}

		private static int ReadLength(AsfReader body)
		{
			return BitConverter.ToInt32(body.ReadBytes(4), 0);
		}
	}
}
