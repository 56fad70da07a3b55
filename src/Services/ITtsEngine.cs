/*
 * Declares an asynchronous text-to-speech contract that converts a list of texts into a list of
 * Pcm results, using one voice and rate, with optional progress reporting and cancellation.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Talvovio.Services
{
    public interface ITtsEngine
    {
        Task<List<Pcm>> SynthesizeAsync(IReadOnlyList<string> texts, TtsVoice voice, double rate,
                                        IProgress<int>? done = null, CancellationToken cancellationToken = default);
    }
}
