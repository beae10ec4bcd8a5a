/*
 * Record bundling a response's code, body text, final URL and raw bytes.
 */
namespace UniversitySchedule.Core;

public sealed record JwResponse(int Code, string Body, string FinalUrl, byte[] Bytes);
