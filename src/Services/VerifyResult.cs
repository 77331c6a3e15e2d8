/*
 * Summarizes a file check. Only missing and mismatched files count as problems, so skipped
 * protected files leave the result healthy.
 */
using System.Net.Http;
using System.Net.Http.Json;
using FenleDor.Models;

namespace FenleDor.Services;

internal readonly record struct VerifyResult(
    int Ok,
    int Missing,
    int Mismatch,
    int SkippedProtected,
    IReadOnlyList<string> Problems)
{
    public bool IsHealthy => Missing == 0 && Mismatch == 0;
    public int ProblemCount => Missing + Mismatch;
}
