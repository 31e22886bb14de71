/*
 * Applies a diff CSV to an old CSV and writes the result, taking added rows from a new CSV. Run
 * first probes the encoding and delimiter of the old and new files. ReadDiff then loads every diff
 * row into two Lookup tables keyed by encoded key bytes: deletes and changes go against the old
 * side, and adds go against the new side. Run streams the old file, copying unmatched rows,
 * dropping deleted ones and patching changed ones through WriteChangedRow. After that it streams
 * the new file and appends the rows whose key is in the add table. Output is buffered, converted
 * to the old encoding when needed, and committed only if the whole run reaches Commit without
 * throwing.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;

namespace RennoBex.Core.Apply;

public sealed class ApplyEngine(ApplyOptions o)
{
	private readonly ApplyOptions _o=o;

	// 行キーのハッシュ値（列ごとに位置を混ぜる）
	private static ulong HashKey(byte[][] key)
	{
		// A single-column key hashes with no seed. For more columns, each column's hash is seeded
		// with the running value plus the column index, so column order matters. HashRowKey must
		// produce exactly the same values, because Lookup stores with this method but is searched
		// with that one.
		if(key.Length==1)return Hashing.Hash(key[0]);
		ulong s=0;
		for(int i=0;i<key.Length;i++)s=Hashing.Hash(key[i],s+(ulong)i);
		return s;
	}
	// 作業用の行を見て、キー列のハッシュ値をその場で求める
	private static ulong HashRowKey(ReadOnlySpan<byte> row,byte delim,int[] keyIdx,bool quotes,byte[] tmp,Cp932Canon? canon)
	{
		// Each FieldValue result is consumed by Hash before the next call reuses tmp. Old rows are
		// passed through the CP932 canonicalizer so their bytes match what encO.GetBytes produced
		// for the diff key.
		if(keyIdx.Length==1)return Hashing.Hash(FieldValue(row,delim,keyIdx[0],quotes,tmp,canon));
		ulong s=0;
		for(int i=0;i<keyIdx.Length;i++)s=Hashing.Hash(FieldValue(row,delim,keyIdx[i],quotes,tmp,canon),s+(ulong)i);
		return s;
	}
	// 列の値（引用を外してから。必要なら標準文字列へ変換）。tmpは使い回す作業場。返した値を使い終えるまで上書きしない
	private static ReadOnlySpan<byte> FieldValue(ReadOnlySpan<byte> row,byte delim,int index,bool quotes,byte[] tmp,Cp932Canon? canon)
	{
		// A missing field yields an empty span, so a short row is looked up as if that key column
		// were empty.
		if(!CsvBytes.TryGetField(row,delim,index,out var f,quotes))return default;
		var v=row.Slice(f.Start,f.Length);
		// tmp must be at least as long as the row; callers grow ib to twice the row length before
		// calling.
		if(f.Quoted)v=tmp.AsSpan(0,CsvBytes.Unquote(v,true,tmp));
		return canon!=null?canon.Apply(v):v;
	}
	// 作業するデータの文字コード（ASCII互換でなければUTF-8）。書けない文字は例外にして、黙って壊さないようにする
	private static Encoding WorkEncoding(FileEncoding e){var w=(Encoding)(TextEncodings.IsAsciiCompatible(e)?TextEncodings.Get(e):new UTF8Encoding(false)).Clone();w.EncoderFallback=EncoderFallback.ExceptionFallback;return w;}

	public ApplyResult Run()
	{
		var sw=Stopwatch.StartNew();
		var res=new ApplyResult();
		OutputGuard.Check(_o.OutPath,"反映の結果",_o.OldPath,_o.NewPath,_o.DiffPath);
		// 旧新の文字コードと区切りは、指定が無ければ中身から見る
		var fo=CsvFile.Probe(_o.OldPath,_o.OldEncoding,_o.Delimiter,_o.Quotes);
		var fn=CsvFile.Probe(_o.NewPath,_o.NewEncoding,_o.Delimiter,_o.Quotes);
		var encO=WorkEncoding(fo.Encoding);
		var encN=WorkEncoding(fn.Encoding);
		// A canonicalizer is made only for CP932 files. It rewrites alternate byte forms of the
		// same character into the form GetBytes emits, so diff keys and row keys compare equal.
		var caO=fo.Encoding==FileEncoding.Cp932?new Cp932Canon(encO):null;
		var caN=fn.Encoding==FileEncoding.Cp932?new Cp932Canon(encN):null;
		res.OldEncoding=TextEncodings.Name(fo.Encoding);
		res.OldDelimiter=fo.DelimiterName;
		// 差分を先に全部読み込んで手元に持つ（旧を読みながら当てるので）
		var changes=new Lookup();
		var adds=new Lookup();
		// ReadDiff must run first: its header supplies the key column names, and its DiffAdded
		// count decides whether the new file is opened at all.
		var header=ReadDiff(fo,encO,encN,changes,adds,res);
		res.KeyColumnNames=header;
		// キー列名を、旧・新の列番号にする
		var keyO=header.Select(fo.FindColumn).ToArray();
		var keyN=res.DiffAdded>0?header.Select(fn.FindColumn).ToArray():null;
		//--- 旧を書き出す（当たった行だけ当て、足す行は新から足す）
		var ib=new byte[1<<16];
		using var sf=OutputGuard.SafeFile.Create(_o.OutPath,1<<20);
		// The BOM goes to the file directly, ahead of any transcoding wrapper, so it is written as
		// raw bytes.
		sf.Write(TextEncodings.Bom(fo.Encoding,fo.BomLength));
		// 出力に書くストリーム（旧がASCII互換でないときは、作業用のUTF-8から旧の文字コードへ変換して書く）
		Stream output=TextEncodings.IsAsciiCompatible(fo.Encoding)
			?new NonClosingStream(sf)
			:Encoding.CreateTranscodingStream(sf,TextEncodings.Get(fo.Encoding),new UTF8Encoding(false),true);
		var buf=new ArrayBufferWriter<byte>(1<<20);
		void FlushIfBig()          // ある程度たまったら書き出して、メモリを使い過ぎないようにする
		{
			// Flushes once 4 MiB has accumulated; the buffer starts at 1 MiB.
			if(buf.WrittenCount<(4<<20))return;
			output.Write(buf.WrittenSpan);
			buf.Clear();
		}
		try
		{
			bool terminated=true;                          // これまで書いた行は、終わりの改行つきか（足す行の前を整えるため）
			var nf=new List<CsvBytes.Field>();
			using(var ro=RowReader.OpenWork(fo))
			{
				var old=new RowReader(ro,_o.Quotes);
				bool top=true;
				while(old.Next(out var row,out var term))
				{
					// term is empty for a final line with no line break.
					bool wasTerminated=terminated;terminated=term.Length>0;
					// The first non-empty line is the header. Empty lines before or after it are
					// copied unchanged and are not counted.
					if(top||row.Length==0)  // 見出しと空行はそのまま写す
					{
						if(row.Length>0)top=false;
						buf.Write(row); buf.Write(term); FlushIfBig(); continue;
					}
					res.OldRows++;
					if(ib.Length<row.Length)ib=new byte[row.Length*2];
					// Find re-reads the key fields and compares bytes, so rows whose hash collides
					// but whose key differs are not matched.
					var entry=changes.Count==0?null:changes.Find(HashRowKey(row,fo.Delimiter,keyO,_o.Quotes,ib,caO),row,fo.Delimiter,keyO,_o.Quotes,ib,caO);
					if(entry==null){res.KeptRows++;buf.Write(row);buf.Write(term);FlushIfBig();continue;}
					entry.Found=true;
					// Example: if the deleted row was the last line and had no break, the row
					// before it did have one, so restoring the flag avoids an extra newline before
					// added rows.
					if(entry.Delete){res.DeletedRows++;terminated=wasTerminated;}   // 書かない行は、改行の有無を変えない
					else
					{
						res.KeptRows++;
						// A found row always counts as kept; ChangedRows grows only when at least
						// one column was actually applied.
						if(WriteChangedRow(buf,row,fo,encO,entry.Changes!,nf,ib,res,entry.KeyText))res.ChangedRows++;
						buf.Write(term); FlushIfBig();
					}
				}
			}
			// 足す行（差分で追加とされた新の行）を、終わりに付ける
			if(keyN!=null)
			{
				// When header, delimiter and working code page all match, new rows are copied byte
				// for byte, including their quoting.
				bool samecol=fo.Header.SequenceEqual(fn.Header)&&fo.Delimiter==fn.Delimiter&&encN.CodePage==encO.CodePage;
				// For each old column, the index of the same-named new column, or -1 if the new
				// file lacks it.
				var mapN=fo.Header.Select(h=>Array.IndexOf(fn.Header,h)).ToArray();
				var nf2=new List<CsvBytes.Field>();
				using var rn=RowReader.OpenWork(fn);
				var reN=new RowReader(rn,_o.Quotes);
				bool top=true;
				while(reN.Next(out var row,out var term))
				{
					if(row.Length==0)continue;
					if(top){top=false;continue;}
					if(ib.Length<row.Length)ib=new byte[row.Length*2];
					var entry=adds.Find(HashRowKey(row,fn.Delimiter,keyN,_o.Quotes,ib,caN),row,fn.Delimiter,keyN,_o.Quotes,ib,caN);
					if(entry==null)continue;  // 差分で追加とされていない行は足さない
					entry.Found=true;
					// Puts a line break after an unterminated last old line so the added row does
					// not join onto it.
					if(!terminated){buf.Write(fo.NewLine);terminated=true;}
					// The new row's own terminator is ignored; every added row ends with the old
					// file's NewLine.
					if(samecol){buf.Write(row);}
					else if(!WriteConvertedRow(buf,row,fn,fo,mapN,encN,encO,nf2,ib,entry.KeyText))
					{
						// The entry is already marked Found, so this row is reported as
						// unencodable rather than as a missing key.
						res.Unencodable++;
						Problem(res,$"追加 {entry.KeyText}: 新の行に旧の文字コード（{res.OldEncoding}）で書けない文字があるため足さなかった");
						continue;
					}
					buf.Write(fo.NewLine);
					res.AddedRows++;
					FlushIfBig();
				}
			}
			// Writes the remainder and disposes output so the transcoder flushes before Commit.
			// The Dispose in finally covers the path where an exception skipped this one.
			output.Write(buf.WrittenSpan);
			output.Dispose();
			sf.Commit();
		}
		finally
		{
			output?.Dispose();
		}
		// 差分にあって旧・新に見つからなかったキーを報告する
		foreach(var e in changes.All.Concat(adds.All))
		{
			if(e.Found)continue;
			res.MissingKeys++;
			Problem(res,$"キー {e.KeyText} が{(e.Delete||e.Changes!=null?"旧":"新")}に見つからない");
		}
		res.Total=sw.Elapsed;
		return res;
	}

	/// <summary>
	/// Only the first 20 messages are kept, while the counters still count every case.
	/// </summary>
	private static void Problem(ApplyResult res,string s){if(res.Problems.Count<20)res.Problems.Add(s);}

	// 見つかった旧の行に、差分の変更を当てて出す
	// 旧値が差分と違う、または 新値が旧の文字コードで書けないときは、その列だけ当てず、表示に残す
	// 当てたらtrue
	private bool WriteChangedRow(ArrayBufferWriter<byte> w,ReadOnlySpan<byte> row,CsvFile fo,Encoding encO,List<Change> changes,List<CsvBytes.Field> fields,byte[] ib,ApplyResult res,string keyText)
	{
		// next is sized to the highest changed column. Example: a 3-field row with a change to
		// column 5 is written as fields 0–2 unchanged, two empty fields, then the new value.
		CsvBytes.Split(row,fo.Delimiter,fields,_o.Quotes);
		// 差分の列が行の列より右にあっても書けるように、列数を広げる
		int n=fields.Count-1;
		foreach(var c in changes)n=Math.Max(n,c.Column);
		var next=new byte[n+1][];                      // 当てない列はnull（行の値のまま書く）
		bool anyChanged=false;
		foreach(var c in changes)
		{
			// A column past the row's end is compared as empty, so a change whose old value is
			// empty can still apply.
			ReadOnlySpan<byte> v=default;
			if(c.Column<fields.Count)
			{
				var f=fields[c.Column];
				v=row.Slice(f.Start,f.Length);
				if(f.Quoted)v=ib.AsSpan(0,CsvBytes.Unquote(v,true,ib));
			}
			// A null NewValue means ReadDiff could not encode the new text in the old encoding.
			if(c.NewValue==null){res.Unencodable++;Problem(res,$"変更 {keyText} {c.Name}: 新値を旧の文字コード（{res.OldEncoding}）で書けないため反映しなかった");continue;}
			// 引用は外して見る（「"1"」と「1」は同じ値として扱う）。まずバイト列で比べ、違えば文字列に直して比べる
			if(!v.SequenceEqual(c.OldValue)&&encO.GetString(v)!=c.OldText){res.Conflicts++;Problem(res,$"変更 {keyText} {c.Name}: 旧の今の値が差分の旧値「{c.OldText}」と違うため反映しなかった");continue;}
			next[c.Column]=c.NewValue;anyChanged=true;
		}
		// No column applied, so the row is written verbatim.
		if(!anyChanged){w.Write(row);return false;}
		for(int i=0;i<next.Length;i++)
		{
			if(i>0)WriteByte(w,fo.Delimiter);
			bool have=i<fields.Count;
			var nv=next[i];
			if(nv!=null)
			{
				res.ChangedCells++;
				// The new value keeps the quoted state of the field it replaces. Throwing here
				// aborts the run, so the output is never committed.
				bool q=have&&fields[i].Quoted;
				if(!_o.Quotes&&HasDelimiterOrNewline(nv,fo.Delimiter))
					throw new InvalidDataException($"変更 {keyText}: 引用符を使わない設定（-quote off）では、区切りや改行を含む値を書けません");
				if(_o.Quotes)CsvBytes.WriteField(w,nv,fo.Delimiter,q);else w.Write(nv);
			}
			else if(have){var f=fields[i];w.Write(row.Slice(f.Start,f.Length));}
		}
		return true;
	}
	// 足す行は、新の列を旧の列順に並べてから、旧の文字コードに直して足す
	// 旧に無い列は空にする。旧の文字コードで書けない文字があるときは足さない
	// 変換に成功したらtrue
	private bool WriteConvertedRow(ArrayBufferWriter<byte> w,ReadOnlySpan<byte> row,CsvFile fn,CsvFile fo,int[] map,Encoding encN,Encoding encO,List<CsvBytes.Field> nf,byte[] ib,string keyText)
	{
		// Each value is copied out of ib (ToArray or GetBytes) before the next Unquote overwrites
		// it. Conversion decodes with the new encoding and re-encodes with the old one, whose
		// exception fallback turns an unwritable character into a false return.
		CsvBytes.Split(row,fn.Delimiter,nf,_o.Quotes);
		var vals=new byte[map.Length][];
		bool same=encN.CodePage==encO.CodePage;
		for(int i=0;i<map.Length;i++)
		{
			var src=map[i];
			if(src<0||src>=nf.Count){vals[i]=Array.Empty<byte>();continue;}
			var f=nf[src];
			var v=row.Slice(f.Start,f.Length);
			if(f.Quoted)v=ib.AsSpan(0,CsvBytes.Unquote(v,true,ib));
			if(same){vals[i]=v.ToArray();continue;}
			try{vals[i]=encO.GetBytes(encN.GetString(v));}
			catch(EncoderFallbackException){return false;}
		}
		for(int i=0;i<vals.Length;i++)
		{
			if(i>0)WriteByte(w,fo.Delimiter);
			if(!_o.Quotes&&HasDelimiterOrNewline(vals[i],fo.Delimiter))
				throw new InvalidDataException($"追加 {keyText}: 引用符を使わない設定（-quote off）では、区切りや改行を含む値を書けません");
			// Added fields are always passed as not originally quoted.
			if(_o.Quotes)CsvBytes.WriteField(w,vals[i],fo.Delimiter,false);else w.Write(vals[i]);
		}
		return true;
	}
	/// <summary>
	/// Appends one byte to the writer.
	/// </summary>
	private static void WriteByte(ArrayBufferWriter<byte> w,byte b){w.GetSpan(1)[0]=b;w.Advance(1);}
	// 引用符を使わない設定（-quote off）では書けない値か（区切りや改行を含む）
	private static bool HasDelimiterOrNewline(ReadOnlySpan<byte> v,byte delim)=>v.IndexOf(delim)>=0||v.IndexOfAny((byte)'\r',(byte)'\n')>=0;

	// 差分を読んで、旧への[キー→変更]と、足す行の[キー→行]に分ける。見出しから取ったキー列名を返す
	private string[] ReadDiff(CsvFile fo,Encoding encO,Encoding encN,Lookup changes,Lookup adds,ApplyResult res)
	{
		// 差分の文字コードと区切りは中身から見る
		var fd=CsvFile.Probe(_o.DiffPath,null,null,true,false);
		// ASCII互換でない文字コードは、作業用のUTF-8で読む
		var encD=TextEncodings.IsAsciiCompatible(fd.Encoding)?TextEncodings.Get(fd.Encoding):new UTF8Encoding(false);
		// There must be at least five columns: kind, one or more key columns, column, old value,
		// new value. Example: 区分,ID,列,旧値,新値 gives the key names [ID].
		var h=fd.Header;
		if(h.Length<5||h[0]!="区分"||h[^3]!="列"||h[^2]!="旧値"||h[^1]!="新値")throw new InvalidDataException($"差分の見出しが「区分,キー列…,列,旧値,新値」ではありません: {_o.DiffPath}（見出し: {string.Join(", ",h)}）");
		var keyName=h[1..^3];          // 行キーの列名
		int cols=keyName.Length;
		using var rd=RowReader.OpenWork(fd);
		// The diff is always read with quoting on, whatever the option says.
		var re=new RowReader(rd,true);
		var fields=new List<CsvBytes.Field>();
		var t=new byte[4096];
		bool top=true;
		long rn=0;
		while(re.Next(out var row,out _))
		{
			// rn counts every physical line, header and empty lines included, for the error
			// message.
			rn++;
			if(row.Length==0)continue;
			if(top){top=false;continue;}    // 見出し
			CsvBytes.Split(row,fd.Delimiter,fields,true);
			// A cell past the row's end reads as empty. t grows to twice the cell length, and each
			// result is a new string, so reusing t is harmless.
			string Cell(ReadOnlySpan<byte> row,int i)
			{
				if(i>=fields.Count)return "";
				var f=fields[i];
				var v=row.Slice(f.Start,f.Length);
				if(t.Length<v.Length)t=new byte[v.Length*2];
				return encD.GetString(t,0,CsvBytes.Unquote(v,f.Quoted,t));
			}
			var kind=Cell(row,0);
			var key=new string[cols];
			for(int i=0;i<cols;i++)key[i]=Cell(row,1+i);
			string keyText=string.Join("＋",key);
			switch(kind)
			{
			case "削除":
				res.DiffDeleted++;
				// A delete and changes for the same key share one entry. A key not writable in the
				// target encoding makes EncodeKey throw and ends the run.
				changes.GetOrAdd(EncodeKey(key,encO,"旧"),keyText).Delete=true; break;
			case "追加":
				res.DiffAdded++;
				adds.GetOrAdd(EncodeKey(key,encN,"新"),keyText); break;
			case "変更":
				res.DiffChanged++;
				var col=Cell(row,1+cols);var oldT=Cell(row,2+cols);var newT=Cell(row,3+cols);
				// Columns are matched by exact old-header name. An unknown column creates no
				// entry, so it is never reported as a missing key.
				int ci=Array.IndexOf(fo.Header,col);
				if(ci<0){res.UnknownColumns++;Problem(res,$"変更 {keyText} {col}: 旧に無い列なので反映しない");break;}
				// A null here is reported only if the row is later found.
				byte[]? newBytes;try{newBytes=encO.GetBytes(newT);}catch(EncoderFallbackException){newBytes=null;}
				byte[] oldBytes;try{oldBytes=encO.GetBytes(oldT);}catch(EncoderFallbackException){oldBytes=Encoding.UTF8.GetBytes("\uFFFF"+oldT);}
				var ce=changes.GetOrAdd(EncodeKey(key,encO,"旧"),keyText);
				(ce.Changes??=[]).Add(new(ci,col,oldBytes,newBytes,oldT,newT));
				break;
			default:throw new InvalidDataException($"差分の {rn} 行目の区分「{kind}」が 追加・削除・変更 のどれでもありません");
			}
		}
		return keyName;
	}
	private static byte[][] EncodeKey(string[] keyText,Encoding enc,string side)
	{
		var k=new byte[keyText.Length][];
		for(int i=0;i<keyText.Length;i++)
		{
			try{k[i]=enc.GetBytes(keyText[i]);}
			catch(EncoderFallbackException){throw new InvalidDataException($"差分のキー「{keyText[i]}」を{side}の文字コードで書けません");}
		}
		return k;
	}

	// 行キー（引用を外し、旧または新の文字コードのバイト列）で引く表。ハッシュが同じものは連ねて持つ
	private sealed class Lookup
	{
		/// <summary>
		/// Count is the number of distinct hashes; Run uses it only to skip lookups when the table
		/// is empty.
		/// </summary>
		public IEnumerable<Entry> All=>_map.Values.SelectMany(Chain);
		public int Count=>_map.Count;
		private static IEnumerable<Entry> Chain(Entry? e){for(;e!=null;e=e.Next)yield return e;}
		public Entry GetOrAdd(byte[][] key,string text)
		{
			// A repeated key returns the existing entry, so duplicate diff rows merge into it.
			ulong h=ApplyEngine.HashKey(key);
			// ハッシュが同じでキーが違うものは、先頭に足して連ねる
			if(_map.TryGetValue(h,out var chain))for(var e=chain;e!=null;e=e.Next)if(SameKey(e.Key,key))return e;
			// New entries go to the front of the chain for their hash.
			var ne=new Entry{Key=key,KeyText=text,Next=chain};
			_map[h]=ne;
			return ne;
		}
		public Entry? Find(ulong h,ReadOnlySpan<byte> row,byte delim,int[] keyIdx,bool quotes,byte[] tmp,ApplyEngine.Cp932Canon? canon)
		{
			if(!_map.TryGetValue(h,out var e))return null;
			for(;e!=null;e=e.Next)
			{
				bool eq=true;
				// The comparison stops at the first differing column; each field value is compared
				// before the next FieldValue call reuses tmp.
				for(int i=0;i<keyIdx.Length&&eq;i++)eq=FieldValue(row,delim,keyIdx[i],quotes,tmp,canon).SequenceEqual(e.Key[i]);
				if(eq)return e;
			}
			return null;
		}
		private static bool SameKey(byte[][] a,byte[][] b)
		{
			// Both keys come from the same diff header, so their lengths match.
			for(int i=0;i<a.Length;i++)if(!a[i].AsSpan().SequenceEqual(b[i]))return false;
			return true;
		}
		private readonly Dictionary<ulong,Entry> _map=new();
	}

	private sealed class Entry
	{
		/// <summary>
		/// Entries in the add table have neither Delete nor Changes set. Found is set when a row
		/// matches and drives the missing-key report.
		/// </summary>
		public required byte[][] Key;public required string KeyText;
		public Entry? Next;
		public bool Delete;public bool Found;
		public List<Change>? Changes;
	}

	// 差分の「変更」1件（旧値・新値は旧の文字コードのバイト列と、その文字列）
	private sealed record Change(int Column,string Name,byte[] OldValue,byte[]? NewValue,string OldText,string NewText);

	// CP932では、NEC特殊文字・NEC選定IBM拡張・IBM拡張に重なる字があり、同じ字でもバイト列が違うことがある。文字に直して書き戻し、比べられる形にそろえる
	private sealed class Cp932Canon(Encoding enc)
	{
		// 読み替えが要らなければ、受け取った値をそのまま返す（返した値は次に引くまでだけ使う）
		public ReadOnlySpan<byte> Apply(ReadOnlySpan<byte> v)
		{
			// When conversion is needed, the re-encoded bytes live in _buf and stay valid only
			// until the next Apply call.
			if(!Needs(v))return v;
			if(_chars.Length<v.Length)_chars=new char[v.Length*2];
			int ch=enc.GetChars(v,_chars);
			int n=enc.GetMaxByteCount(ch);
			if(_buf.Length<n)_buf=new byte[n*2];
			return _buf.AsSpan(0,enc.GetBytes(_chars.AsSpan(0,ch),_buf));
		}
		private static bool Needs(ReadOnlySpan<byte> v)
		{
			for(int i=0;i<v.Length;i++)
			{
				byte b=v[i];
				// Any other byte is taken as the first of two, and its partner is skipped so it is
				// never mistaken for a lead byte.
				if(b<0x80||(b>=0xA1&&b<=0xDF))continue;   // ASCIIと半角カナは直に読める
				// 読み替えが要る前置き: 0x87(NEC特殊文字)／0xED・0xEE(NEC選定IBM拡張)／0xFA以上(IBM拡張)
				if(b==0x87||b==0xED||b==0xEE||b>=0xFA)return true;
				i++;                                  // 二バイト文字（次のバイトはそのまま）
			}
			return false;
		}
		private char[] _chars=new char[256];
		private byte[] _buf=new byte[512];
	}

	// 閉じても中のストリームは閉じない（Flushだけする）
	private sealed class NonClosingStream(Stream inner):Stream
	{
		/// <summary>
		/// A write-only pass-through to the inner stream.
		/// </summary>
		public override bool CanRead=>false;
		public override bool CanSeek=>false;
		public override bool CanWrite=>true;
		public override long Length=>inner.Length;
		public override long Position{get=>inner.Position;set=>throw new NotSupportedException();}
		public override void Flush()=>inner.Flush();
		public override int Read(byte[] buffer,int offset,int count)=>throw new NotSupportedException();
		public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();
		public override void SetLength(long value)=>throw new NotSupportedException();
		public override void Write(byte[] buffer,int offset,int count)=>inner.Write(buffer,offset,count);
		public override void Write(ReadOnlySpan<byte> buffer)=>inner.Write(buffer);
		protected override void Dispose(bool disposing)
		{
			// Dispose flushes the inner stream once; Run's second Dispose call then does nothing.
			if(_disposed)return;
			_disposed=true;
			inner.Flush();
		}
		private bool _disposed;
	}
}
