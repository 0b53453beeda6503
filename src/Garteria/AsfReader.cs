/*
 * Reads ASF object headers from a FileStream, with every read and skip bounded by a byte budget.
 * AsfReader tracks the remaining budget and the consumed offset. It turns an overrun, a short read
 * or a stream error into an exception with the caller's message. AsfFile reads each object's GUID
 * and size, and Parse hands each object to a callback until the callback returns false, the count
 * runs out or the budget is spent. HeaderOnlyParser opens a child AsfFile over the header object's
 * payload to walk its child objects.
 */
using System;
using System.IO;

namespace Garteria
{
	// ファイルフォーマットは
	// http://msdn.microsoft.com/en-us/library/ms779159.aspx
	// で参照することができる
	/// <summary>
	/// Reads within a byte budget (_limit); reading or skipping past it throws with the
	/// supplied or default message.
	/// </summary>
	class AsfReader
	{
		protected const int sizeof_guid = 16;

		protected FileStream _fs;
		/// <summary>
		/// The bytes still allowed: with a limit of 100, skipping 30 leaves 70 with offset 30.
		/// </summary>
		protected long _limit;
		protected long _offset;
		string _str_exception;
		
		public AsfReader(FileStream fs, long limit, string str_exception)
		{
			_fs = fs;			
			_limit = limit;
			_offset = 0;
			_str_exception = str_exception;
		}
		
		/// <summary>
		/// A non-empty per-call message wins; otherwise the constructor's message is used.
		/// </summary>
		string GetExcString(string str_exception)
		{
			if(!String.IsNullOrEmpty(str_exception)){
				return str_exception;
			}
			return _str_exception;
		}

		public void SkipBytes(long count, string str_exception = null)
		{
			if (count > _limit) {
				throw new Exception(GetExcString(str_exception));
			}
			try {
				_fs.Seek(count, SeekOrigin.Current);
			} catch (Exception e) {
				throw new Exception(GetExcString(str_exception), e);
			}
			_offset += count;
			_limit -= count;
		}

		public byte[] ReadBytes(int count, string str_exception = null)
		{
			byte[] buffer = new byte[count];
			if (count > _limit) {
				throw new Exception(GetExcString(str_exception));
			}
			int real_count;
			try {
				real_count = _fs.Read(buffer, 0, count);
			} catch (Exception e) {
				throw new Exception(GetExcString(str_exception), e);
			}
			// A short read also throws, for example when 8 bytes are asked for and 5 are returned
			// at end of file.
			if (count > real_count) {
				throw new Exception(GetExcString(str_exception));
			}
			_offset += count;
			_limit -= count;
			return buffer;
		}

		public void ReadGuid(out Guid guid, string str_exception = null)
		{
			byte[] id = ReadBytes(sizeof_guid, str_exception);
			guid = new Guid(id);
		}
		
		public void SkipToEnd(string str_exception = null)
		{
			SkipBytes (_limit, str_exception);
		}
	}
	
	class AsfFile : AsfReader
	{
		protected const int sizeof_size = 8;
		/// <summary>
		/// The 16-byte GUID plus the 8-byte size that begin every object.
		/// </summary>
		protected const int sizeof_id_n_size = 24;
		const int sizeof_header_object = 30;
		
		private static readonly Guid ASF_Header_Object = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
		
		public AsfFile(FileStream fs, long limit, bool check_header)
			: base(fs, limit, null)
		{ // ヘッダ上位階層用
			_check_header = check_header;
		}
		
		bool _check_header = false;
		
		void ReadID(out Guid guid, out long size)
		{
			ReadGuid(out guid, "read error on object id");
			byte[] o_size = ReadBytes(sizeof_size, "read error on object size");
			size = BitConverter.ToInt64(o_size, 0);
			// Only the first object is checked, then the check switches off for the rest of this
			// reader.
			if(_check_header){
				if(guid!=ASF_Header_Object){
					throw new Exception("header object not found");
				}
				_check_header = false;
			}
			// The stored size includes this 24-byte prefix, so 1030 becomes a 1006-byte payload.
			size -= sizeof_id_n_size;
			if(size > _limit){
				throw new Exception ("size larger than limit");
			}
		}
		
		public void Parse(Func<Guid,long,bool> parser,int count_limit)
		{
			// The callback must consume exactly size bytes so that the next ReadID starts at the
			// following object.
			for(;(count_limit > 0) && (_limit > 0);count_limit--){
				Guid guid;
				long size;
				ReadID(out guid, out size);
				bool to_continue = parser(guid,size);
				if(!to_continue){
					return;
				}
			}
		}
		
		public bool HeaderOnlyParser(Guid guid, long size,Func<Guid,long,bool> header_parser)
		{
			if(guid == ASF_Header_Object){
				string exc_string = "header object size errpr";
				// 30 - 24 = 6 bytes are read, and only the first four, the child object count, are
				// used.
				int header_object_base_size = sizeof_header_object - sizeof_id_n_size;
				if(header_object_base_size > size){
					throw new Exception(exc_string);
				}
				byte[] obj_info = ReadBytes(header_object_base_size, exc_string);
				// http://msdn.microsoft.com/en-us/library/ms867215.aspx Header Object
				// http://msdn.microsoft.com/en-us/library/ms868760.aspx Header Object
				int object_count = BitConverter.ToInt32(obj_info, 0);
				AsfFile child = new AsfFile(_fs, size - header_object_base_size, false);
				child.Parse(header_parser, object_count);
				// Returning false stops the outer Parse once the header's children have been
				// walked.
				return false;
			}else{
				// ヘッダーは、ヘッダー用パーサを使うので、ヘッダーでないオブジェクトが続くはずである(ファイル形式として)
				// ので何もしない。
				// 
				SkipBytes(size, "size error on skip object");
				return true;
			}
		}
	}
}
