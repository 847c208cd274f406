/*
 * Finds exact-text hits on human-reviewed pages and turns them into masks whose boxes are the
 * union of the glyph boxes they cover. Search records a signature of the page state, and Prepare
 * later checks it and repeats the search before merging the selected masks. PrepareSelection
 * enables or disables masks on one single-line page. Every method returns new mask lists instead
 * of changing the pages.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalriZa.Core;
/// <summary>One same-text location plus page/masking state shown for human selection.</summary>
public record KeywordRedactionHit(string Id,int Page,int Offset,int Length,string Context,Mask[]Masks,string?Problem,bool Estimated,bool PreviouslyKept){
	/// <summary>Eligible only when a reliable complete masking location exists.</summary>
	public bool Selectable=>Problem==null&&Masks.Length>0;
	public override string ToString()=>$"第 {Page+1} 頁 · {Context}{(PreviouslyKept?" · 已人工保留，勾選將重新遮蔽":"")}{(Problem==null?"":" · "+Problem)}";
}
/// <summary>A bounded inspectable exact-search plan.</summary>
public record KeywordRedactionPlan(string Query,string Kind,string Signature,KeywordRedactionHit[]Hits,bool Truncated);
/// <summary>Searches human-reviewed text, then computes independent union/human-mask/hash preparation. Nothing here writes.</summary>
public static class KeywordRedaction{
	static readonly HashSet<string>Kinds=new(){"name","organization","nationalID","address","phone","email","birthDate","account","passport","businessID","licensePlate","location"};
	/// <summary>
	/// Hashes the serialized pages, query and kind, so any later edit to page state makes Prepare
	/// reject the plan.
	/// </summary>
	static string Signature(IReadOnlyList<PageState>pages,string query,string kind)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Json.Encode(new{pages,query,kind}))));
	/// <summary>
	/// Ignores Id and Enabled, so a mask located again with a new Guid still matches an existing
	/// mask.
	/// </summary>
	static bool Equivalent(Mask a,Mask b)=>a.Kind==b.Kind&&a.Text==b.Text&&a.Start==b.Start&&a.Bounds==b.Bounds;
	public static KeywordRedactionPlan Search(IReadOnlyList<PageState>pages,string query,string kind,CancellationToken token=default){
		query=query.Trim();if(query.Length is<1 or>200||!Kinds.Contains(kind))throw new InvalidDataException("請輸入1–200字的搜尋文字及有效類別。");
		var hits=new List<KeywordRedactionHit>();
		foreach(var page in pages.Where(p=>!p.Removed).OrderBy(p=>p.Number)){
			token.ThrowIfCancellationRequested();
			var lines=page.Lines??[];
			// Lines are joined with '\n', so each line takes Text.Length+1 offsets; the running
			// value at mirrors this.
			var text=string.Join('\n',lines.Select(l=>l.Text));
			foreach(var hit in DocumentTextSearch.Matches(text,query,page.Number,1001-hits.Count)){
				var masks=new List<Mask>();int at=0;string?problem=null;bool estimated=false;
				try{
					foreach(var l in lines){
						// For example, with lines "AB" (at=0) and "CDE" (at=3), a hit at offset 1
						// with length 3 gives "B" (s=1, e=2) and "C" (s=3, e=4).
						int s=Math.Max(at,hit.Offset),e=Math.Min(at+l.Text.Length,hit.Offset+hit.Length);
						if(e>s&&!string.IsNullOrWhiteSpace(l.Text[(s-at)..(e-at)])){masks.Add(Locate(l,s-at,e-s,kind));estimated|=l.Estimated;}
						at+=l.Text.Length+1;
					}
					if(masks.Count==0)throw new InvalidDataException("缺少可靠字元位置，請人工補框。");
				}catch(InvalidDataException ex){masks.Clear();problem=ex.Message;}
				// Kept means an equivalent mask already exists on the page but is disabled.
				bool kept=masks.Any(m=>page.Masks.Any(old=>Equivalent(old,m)&&!old.Enabled));
				hits.Add(new($"{hit.Page}:{hit.Offset}",hit.Page,hit.Offset,hit.Length,hit.Context,[..masks],problem,estimated,kept));
				if(hits.Count>1000)return new(query,kind,Signature(pages,query,kind),hits.Take(1000).ToArray(),true);
			}
		}
		return new(query,kind,Signature(pages,query,kind),[..hits],false);
	}
	static Mask Locate(TextLine line,int start,int length,string kind){
		// Rejects a range whose start or end falls between the two halves of a surrogate pair.
		int end=start+length;if(start<0||length<1||end>line.Text.Length||char.IsLowSurrogate(line.Text[start])||(end<line.Text.Length&&char.IsLowSurrogate(line.Text[end])))throw new InvalidDataException("搜尋範圍切斷字元，請人工補框。");
		var cells=line.Glyphs.Where(g=>g.Start<end&&g.Start+g.Length>start).ToArray();
		if(cells.Length==0||cells.Any(g=>!g.Bounds.Valid||g.Start<0||g.Length<1||g.Start>line.Text.Length-g.Length))throw new InvalidDataException("缺少可靠字元位置，請人工補框。");
		// Every character that is not whitespace must be covered by some glyph.
		if(Enumerable.Range(start,length).Any(i=>!char.IsWhiteSpace(line.Text[i])&&!cells.Any(g=>g.Start<=i&&g.Start+g.Length>i)))throw new InvalidDataException("缺少完整字元位置，請人工補框。");
		var bounds=Box.Union(cells.Select(g=>g.Bounds));
		foreach(var other in line.Glyphs.Where(g=>g.Start>=end||g.Start+g.Length<=start)){	// Adjacent glyph coordinates abutting our outer edge are not mistaken for partial overlap.
			// Computes the intersection width and height between the union box and a glyph outside
			// the range.
			double w=Math.Max(0,Math.Min(bounds.X+bounds.Width,other.Bounds.X+other.Bounds.Width)-Math.Max(bounds.X,other.Bounds.X));
			double h=Math.Max(0,Math.Min(bounds.Y+bounds.Height,other.Bounds.Y+other.Bounds.Height)-Math.Max(bounds.Y,other.Bounds.Y));
			// A neighbouring glyph more than 55% inside the box would be masked too, so the hit is
			// refused.
			if(w*h>other.Bounds.Width*other.Bounds.Height*.55)throw new InvalidDataException("字元框包含相鄰文字，請人工補框。");}
		// Start is shifted by the line offset to a page-level position.
		return new(Guid.NewGuid().ToString(),bounds,kind,line.Text.Substring(start,length),"manual",true,start+line.Offset);
	}
	public static List<Mask> PrepareSelection(PageState page,CaseSearchHit hit,string fingerprint,string kind,bool enabled=true){
		// Requires the page to have been analysed, not removed, and to hold exactly one line at
		// offset 0.
		if(!Kinds.Contains(kind)||!page.Analyzed||page.Removed||page.Lines==null||page.Lines.Count!=1||page.Lines[0].Offset!=0)throw new InvalidDataException("請先辨識此處，並從保留的原始 Office 頁面重新選取。");
		var line=page.Lines[0];
		OfficeRevisionSelection.ValidateHit(hit,fingerprint,page.Number,line.Text);
		// Only enabled masks that overlap the hit are disabled, and each must lie wholly inside
		// the hit.
		if(!enabled){
			var current=page.Masks.ToList();
			for(int i=0;i<current.Count;i++){
				var m=current[i];if(!m.Enabled)continue;
				if(m.Start is not int s||s<0||m.Text.Length<1||s>line.Text.Length-m.Text.Length||line.Text.Substring(s,m.Text.Length)!=m.Text)throw new InvalidDataException("既有遮蔽缺少可靠原文位置，請從遮蔽清單核對。");
				int e=s+m.Text.Length,hitEnd=hit.Offset+hit.Length;
				if(e>hit.Offset&&s<hitEnd){
					if(s<hit.Offset||e>hitEnd)throw new InvalidDataException("選取範圍只涵蓋部分遮蔽，請選取完整姓名或資料，再取消遮蔽。");
					current[i]=m with{Enabled=false,Origin="manual"};}
			}
			return current;
		}
		var mark=Locate(line,hit.Offset,hit.Length,kind);
		var marks=page.Masks.ToList();int old=marks.FindIndex(m=>Equivalent(m,mark));
		// An equivalent mask is enabled again instead of being added a second time.
		if(old>=0)marks[old]=marks[old]with{Enabled=true,Origin="manual"};else marks.Add(mark);
		return marks;
	}
	public static Dictionary<int,List<Mask>>Prepare(KeywordRedactionPlan plan,IReadOnlySet<string>selected,IReadOnlyList<PageState>pages,CancellationToken token=default){
		if(selected.Count is 0or>1000)throw new InvalidDataException("請先勾選要遮蔽的命中。");
		// A changed signature means the hit ids may no longer refer to the same text.
		if(Signature(pages,plan.Query,plan.Kind)!=plan.Signature)throw new InvalidDataException("搜尋後文字、人工決定或移除頁面已變更，請重新搜尋。");
		var selected2=Search(pages,plan.Query,plan.Kind,token).Hits.Where(h=>selected.Contains(h.Id)).ToArray();
		// Every selected id must still exist after the repeated search and be selectable,
		// otherwise nothing is applied.
		if(selected2.Length!=selected.Count||selected2.Any(h=>!h.Selectable))throw new InvalidDataException("選取項目已失效或缺少可靠字元位置；未套用任何變更。");
		var work=new Dictionary<int,List<Mask>>();
		foreach(var h in selected2){token.ThrowIfCancellationRequested();
			// Copies a page's masks once, on its first hit; Single throws if the page number is
			// missing or duplicated.
			if(!work.TryGetValue(h.Page,out var marks))work.Add(h.Page,marks=pages.Single(p=>p.Number==h.Page).Masks.ToList());
			foreach(var mark in h.Masks){int old=marks.FindIndex(m=>Equivalent(m,mark));if(old>=0)marks[old]=marks[old] with{Enabled=true,Origin="manual"};else marks.Add(mark);}}
		return work;
	}
}
