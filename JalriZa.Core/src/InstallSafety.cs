/*
 * Reports whether an update can be installed by taking an install lease and checking for running
 * JalriZa app or CLI processes; any exception reports blocked.
 */
using System.Diagnostics;

namespace JalriZa.Core;
public record InstallSafetyResult(string Status,bool SafeToReplace,bool SafeToDeleteOld,string Message);
public static class InstallSafety{public static InstallSafetyResult Inspect(){
try{
using var containment=new InstallLease(true,null);
foreach(var name in(string[])["JalriZa.App", "JalriZa.Cli"]){
foreach(var p in Process.GetProcessesByName(name)){using(p){
// Skips the calling process so it never blocks itself.
if(p.Id==Environment.ProcessId)continue;
return new("blocked",false,false,"仍有 JalriZa 視窗或 CLI 工作。請正常關閉後重試，不會強制結束。");}}}
return new("ready",true,false,"目前可安裝更新；安裝精靈會再次鎖定並檢查，舊版保留為備份。");
}catch{return new("blocked",false,false,"有工作或安裝程序仍在執行，或無法確認狀態。請正常關閉後重試。");}}}
