/*
 * Downloads a subscription with a GET through one shared HttpClient that has a 20 s timeout. A
 * non-success status throws from EnsureSuccessStatusCode; otherwise the body comes back together
 * with the first Subscription-Userinfo header value, or null when that header is absent.
 */
using System.Net.Http;

namespace VelraRel.Core;

/// <summary>
/// Загрузка подписки по URL вместе с заголовком Subscription-Userinfo.
/// </summary>
public static class SubscriptionClient
{
	private static readonly HttpClient Http = new()
	{
		Timeout = TimeSpan.FromSeconds(20)
	};

	public sealed record SubPayload(string Body, string? UserInfo);

	public static async Task<SubPayload> DownloadAsync(string url)
	{
		using var req = new HttpRequestMessage(HttpMethod.Get, url);
		req.Headers.UserAgent.ParseAdd("VelraRel/0.1 (Windows)");
		using var resp = await Http.SendAsync(req);
		resp.EnsureSuccessStatusCode();
		string? info = null;
		if (resp.Headers.TryGetValues("Subscription-Userinfo", out var values))
		{
			info = values.FirstOrDefault();
		}
		var body = await resp.Content.ReadAsStringAsync();
		return new SubPayload(body, info);
	}
}
