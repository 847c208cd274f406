/*
 * Plays text aloud chunk by chunk through an IReadingSpeechDriver, keeping GUI state in Phase,
 * Position and Message and raising Changed after each update. Start checks the voice and rate,
 * splits the texts with ReadingSpeechPlan.Chunks, awaits the caller's validate step and then plays
 * the first chunk. The driver's finish callback advances index and plays the next chunk, and its
 * failure callback stops playback. Every Stop increments generation. Awaits and callbacks capture
 * that value and do nothing once it has moved on, so work from an earlier run cannot change the
 * current one.
 */
namespace JalriZa.Core;

/// <summary>
/// 將 GUI 暫態播放與平台語音分開。
/// </summary>
public sealed class ReadingSpeechController:IDisposable{
 /// <summary>
 /// generation identifies the current run, and index is the chunk being played within chunks.
 /// </summary>
 private readonly IReadingSpeechDriver driver;private CancellationTokenSource? work;private ReadingSpeechText[] chunks=[];private long generation;private int index;private bool disposed;
 public event Action? Changed;
 public ReadingPhase Phase{get;private set;}=ReadingPhase.Idle;
 public int? Position{get;private set;}
 public string Message{get;private set;}="按下朗讀才會播放原文；切換分組或關閉畫面會停止。";
 public string VoiceId{get;set;}
 public double Rate{get;set;}=1.0;
 public ReadingVoice[] Voices{get;}
 public bool Active=>Phase!=ReadingPhase.Idle;
 public bool IsIdle=>Phase==ReadingPhase.Idle;
 public bool IsPaused=>Phase==ReadingPhase.Paused;
 public bool IsPlaying=>Phase==ReadingPhase.Speaking;
 public bool CanPause=>Phase is ReadingPhase.Speaking or ReadingPhase.Paused;
 /// <summary>The chunk being prepared, spoken or paused; null when idle.</summary>
 public ReadingSpeechText? Current=>Active&&index<chunks.Length?chunks[index]:null;
 /// <summary>
 /// Prefers a zh-TW voice, then the first installed voice, and otherwise uses an empty id, which
 /// Start then rejects.
 /// </summary>
 public ReadingSpeechController(IReadingSpeechDriver driver){this.driver=driver;Voices=driver.Voices;VoiceId=Voices.FirstOrDefault(v=>v.Language.Equals("zh-TW",StringComparison.OrdinalIgnoreCase))?.Id??Voices.FirstOrDefault()?.Id??"";}
 public async Task Start(IEnumerable<ReadingSpeechText>texts,Func<CancellationToken,Task>validate){
  // Stop runs before the attempt is captured, so the new run owns the incremented generation.
  if(disposed)return;Stop();var attempt=generation;
  // The voice must be one of Voices, and Rate must be finite and between 0.75 and 1.5.
  if(Voices.All(v=>v.Id!=VoiceId)||!double.IsFinite(Rate)||Rate<0.75||Rate>1.5){Message="請選擇已安裝的系統語音及有效語速；不會自動下載語音。";Notify();return;}
  try{chunks=ReadingSpeechPlan.Chunks(texts);}catch(Exception){Message="朗讀內容過長或無效，請縮小範圍。";Notify();return;}
  if(chunks.Length==0){Message="目前沒有可朗讀文字。";Notify();return;}
  work=new();var token=work.Token;Phase=ReadingPhase.Preparing;Message="準備本機朗讀…";Notify();
  // Stop may run while validate is awaited, so the generation is checked before playing.
  try{await validate(token);token.ThrowIfCancellationRequested();if(generation==attempt)await Play(attempt,token);}
  catch(OperationCanceledException){if(generation==attempt)Stop();}
  catch(Exception){if(generation==attempt){Stop();Message="無法開始朗讀，請重新開啟文件並確認系統語音。";Notify();}}
 }
 private async Task Play(long attempt,CancellationToken token){
  if(generation!=attempt||index>=chunks.Length)return;
  var current=index;var part=chunks[current];Phase=ReadingPhase.Preparing;Position=part.Position;Message=$"準備朗讀第 {current+1}／{chunks.Length} 段…";Notify();
  try{
   await driver.Play(part.Text,VoiceId,Rate,()=>Finished(attempt,current,token),()=>Failed(attempt,current),token);
   // A finish callback or Stop can fire before driver.Play returns, so Speaking is set only if
   // this chunk is still current and still Preparing.
   if(generation!=attempt||index!=current||Phase!=ReadingPhase.Preparing)return;
   Phase=ReadingPhase.Speaking;Message=$"正在朗讀第 {current+1}／{chunks.Length} 段";Notify();
  }catch(OperationCanceledException){if(generation==attempt)Stop();}
  catch(Exception){if(generation==attempt)Failed(attempt,current);}
 }
 /// <summary>
 /// async void because the driver invokes it as a plain callback. If playback is paused when a
 /// chunk ends, index still advances but nothing plays until PauseOrResume.
 /// </summary>
 private async void Finished(long attempt,int completed,CancellationToken token){
  if(generation!=attempt||index!=completed||!Active)return;
  // With 3 chunks, finishing index 2 makes index 3, so the run stops and Stop's message is
  // replaced by the completion text.
  index++;if(index>=chunks.Length){Stop();Message="已朗讀完成。";Notify();return;}
  if(Phase==ReadingPhase.Paused){Message="已暫停。";Notify();return;}
  await Play(attempt,token);
 }
 private void Failed(long attempt,int current){if(generation!=attempt||index!=current)return;Stop();Message="系統語音無法播放，請確認語音已安裝後重試。";Notify();}
 public async Task PauseOrResume(){var attempt=generation;var current=index;try{
  if(Phase==ReadingPhase.Speaking&&driver.Pause()){Phase=ReadingPhase.Paused;Message="已暫停。";Notify();return;}
  // If Resume fails, the current chunk is replayed from its start under the current generation.
  if(Phase==ReadingPhase.Paused){if(driver.Resume()){Phase=ReadingPhase.Speaking;Message="繼續朗讀。";Notify();return;}if(work is not null)await Play(generation,work.Token);}
 }catch(Exception){Failed(attempt,current);}}
 /// <summary>
 /// Sets a generic stopped message that callers may overwrite right afterwards.
 /// </summary>
 public void Stop(){generation++;work?.Cancel();work?.Dispose();work=null;driver.Stop();chunks=[];index=0;Position=null;Phase=ReadingPhase.Idle;Message="已停止朗讀。";Notify();}
 private void Notify(){Changed?.Invoke();}
 public void Dispose(){if(disposed)return;disposed=true;Stop();driver.Dispose();}
 public enum ReadingPhase{Idle,Preparing,Speaking,Paused}
}
