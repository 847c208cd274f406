/*
 * Renders one page of an arranged PDF for preview. The page's plan entry decides whether the
 * pixels come from a copied-page snapshot, a blank page, or the source page with stored
 * replacements painted over it. Store state is snapshotted before rendering and compared
 * afterwards, so a preview is rejected if the document, plan, job or target context changed
 * meanwhile. The raster is then reduced to at most maxEdge pixels on its longer side.
 */
namespace JalriZa.Engine;
using Core;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public static class PageArrangementPreview
{
   public static async Task<Raster> Render(string source, int page, int revision,
      int maxEdge = 1600, CancellationToken token = default, bool rawPreview = false)
   {
      if (!Path.GetExtension(source).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
         || maxEdge < 100 || maxEdge > 3200)
         throw new InvalidDataException("頁面預覽參數無效。");
      var local = new LocalStore();
      var fingerprint = await LocalStore.Fingerprint(source, token);
      using var work = local.BeginWork(fingerprint);
      var plans = new PageArrangementStore(work.Store);
      var state = plans.Load(fingerprint, Pdfium.Info(source).Pages);
      // The caller's revision must match the stored plan, so a preview is only drawn for the
      // arrangement the caller last loaded.
      if (state.Revision != revision)
         throw new IOException("頁面安排已變更，請重新載入。");
      var pdf = state.Plan.Pages.SingleOrDefault(p => p.SourcePage == page)
         ?? throw new InvalidDataException("選取頁面已不存在。");
      var jobBefore = Json.Encode(work.Store.Load(fingerprint));
      var target = CopiedPageAssets.TargetContext(work.Store, fingerprint);
      CopiedPageAssets? copies = null;
      Raster raster;
      if (pdf.Copied is { } copy) {
         copies = new CopiedPageAssets(state.Plan, work.Store);
         // Copied and source pages render at 2400 and are reduced later, while blank pages are
         // made at maxEdge directly; rawPreview skips painting replacements.
         raster = copies.Render(copy, 2400, !rawPreview, token);
      } else if (pdf.Blank is { } blank) raster = blank.Raster(maxEdge);
      else {
         raster = Pdfium.Render(source, page, 2400);
         var job = work.Store.Load(fingerprint);
         if (job != null && !rawPreview) {
            var plan = new ReplacementPlan(job, work.Store);
            Imaging.Paint(raster, job.Pages[page],
               m => plan.For(m, false), marginScale: 1);
         }
      }
      token.ThrowIfCancellationRequested(); copies?.ValidateCurrent(token);
      if (await LocalStore.Fingerprint(source, token) != fingerprint
         || Json.Encode(plans.Load(fingerprint, state.Plan.PageCount))
            != Json.Encode(state)
         || Json.Encode(work.Store.Load(fingerprint)) != jobBefore
         || CopiedPageAssets.TargetContext(work.Store, fingerprint).Item2 != target.Item2)
         throw new IOException("預覽期間文件或人工決定已變更，請重新載入。");
      return Downsample(raster, maxEdge);
   }
   private static Raster Downsample(Raster image, int maxEdge)
   {
      // Nearest-neighbour reduction sampling at pixel centres, and images already within maxEdge
      // are returned unchanged. For example, 2400x1800 with maxEdge 1600 gives ratio 2/3 and a
      // 1600x1200 result, where output x 0 reads source x 0.75, that is column 0.
      double ratio = Math.Min(1, (double)maxEdge / Math.Max(image.Width, image.Height));
      if (ratio == 1) return image;
      int width = Math.Max(1, (int)Math.Round(image.Width * ratio));
      int height = Math.Max(1, (int)Math.Round(image.Height * ratio));
      // checked makes an oversized buffer size throw instead of wrapping.
      var bgra = new byte[checked(width * height * 4)];
      for (int y = 0; y < height; ++y) for (int x = 0; x < width; ++x) {
         int sx = Math.Min(image.Width - 1, (int)((x + .5) * image.Width / width));
         int sy = Math.Min(image.Height - 1, (int)((y + .5) * image.Height / height));
         Buffer.BlockCopy(image.Bgra, (sy * image.Width + sx) * 4, bgra,
            (y * width + x) * 4, 4);
      }
      return new Raster(width, height, bgra, image.PageWidth, image.PageHeight);
   }
}
