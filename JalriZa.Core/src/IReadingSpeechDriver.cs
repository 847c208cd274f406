/*
 * Declares a disposable driver with a voice list, an awaitable Play that takes finished and failed
 * callbacks, Pause and Resume that each return a bool, and Stop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalriZa.Core;

public interface IReadingSpeechDriver : IDisposable
{
    ReadingVoice[] Voices { get; }

    Task Play(string text, string voice, double rate, Action finished, Action failed, CancellationToken token);

    bool Pause();

    bool Resume();

    void Stop();
}
