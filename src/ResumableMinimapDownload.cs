/*
 * Downloads a file of known size and SHA-256 in ranged chunks, appending each chunk to a partial
 * file so an interrupted transfer resumes from the file's current length. The injectable Download
 * validates its inputs, then loops over CopyChunk, which builds a request, checks status and range
 * headers, and streams bytes into the file. Temporary network and server errors become
 * MinimapTransferInterrupted and are retried with backoff, alternating between direct and proxied
 * connections, while other errors propagate. Once the file reaches full length, its hash is
 * compared and a mismatch deletes the file.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

internal static class ResumableMinimapDownload {
	/// <summary>
	/// 8 MiB per ranged request, and also the largest value the chunkBytes parameter accepts.
	/// </summary>
	const long ChunkBytes = 8L * 1048576L;
	const int IoTimeoutMilliseconds = 45000;
	/// <summary>
	/// Limit on consecutive interruptions; the counter resets after each chunk that succeeds.
	/// </summary>
	const int MaxTransientFailures = 8;

	public static void Download(Uri uri, string hash, long size, string file, Action<string,int> progress) {
		// Wires real request creation, Thread.Sleep and the default limits into the injectable
		// overload.
		Download(uri, hash, size, file, progress, NewRequest, Thread.Sleep, ChunkBytes, IoTimeoutMilliseconds);
	}

	static HttpWebRequest NewRequest(Uri uri, bool useProxy) {
		var request = (HttpWebRequest)WebRequest.Create(uri);
		// A null proxy forces a direct connection; the retry loop flips this flag after every
		// interruption.
		request.Proxy = useProxy ? WebRequest.DefaultWebProxy : null;
		return request;
	}

	/// <summary>
	/// Accepts only 64 lowercase hex characters, the form Hash returns, so the final comparison can
	/// be an exact string match.
	/// </summary>
	static bool Hex(string value) {
		if (value == null || value.Length != 64) return false;
		foreach (char c in value) {
			if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
		}
		return true;
	}

	static void Validate(Uri uri, string hash, long size) {
		// Size is capped at 2 GiB, and the URI must use exactly this host, port and hash-derived
		// path, with no credentials, query or fragment.
		if (!Hex(hash) || size < 1 || size > 2147483648L || uri == null || !uri.IsAbsoluteUri ||
			uri.Scheme != Uri.UriSchemeHttps || uri.Host != "syravex.example" || uri.Port != 443 ||
			uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
			uri.AbsolutePath != "/ghost-downloads/atlas-hd/packs/" + hash + "/map.zip") {
			throw new InvalidDataException("Origem ou limites do pacote de minimapa invalidos.");
		}
	}

	static bool RetryStatus(HttpStatusCode status) {
		int value = (int)status;
		// Request timeout, too many requests and every 5xx status count as temporary.
		return value == 408 || value == 429 || (value >= 500 && value <= 599);
	}

	static bool RetryNetwork(WebExceptionStatus status) {
		return status == WebExceptionStatus.Timeout || status == WebExceptionStatus.ConnectFailure ||
			status == WebExceptionStatus.ConnectionClosed || status == WebExceptionStatus.KeepAliveFailure ||
			status == WebExceptionStatus.ReceiveFailure || status == WebExceptionStatus.SendFailure ||
			status == WebExceptionStatus.NameResolutionFailure ||
			status == WebExceptionStatus.ProxyNameResolutionFailure;
	}

	static HttpWebResponse Open(HttpWebRequest request) {
		try { return (HttpWebResponse)request.GetResponse(); }
		catch (WebException web) {
			// HTTP error statuses arrive as a WebException carrying the response, which is
			// disposed once its status is read.
			var response = web.Response as HttpWebResponse;
			if (response != null) {
				var status = response.StatusCode;
				response.Dispose();
				if (RetryStatus(status)) throw new MinimapTransferInterrupted("Servidor do minimapa temporariamente indisponivel.", web);
				throw new InvalidDataException("O servidor recusou o pacote do minimapa (HTTP " + (int)status + ").", web);
			}
			if (RetryNetwork(web.Status)) throw new MinimapTransferInterrupted("Conexao com o minimapa interrompida.", web);
			// Network failures not listed in RetryNetwork rethrow unchanged and end the whole
			// download.
			throw;
		} catch (IOException net) {
			throw new MinimapTransferInterrupted("Conexao com o minimapa interrompida.", net);
		}
	}

	static int ReadNetwork(Stream input, byte[] buffer, int count) {
		try { return input.Read(buffer, 0, count); }
		catch (IOException net) { throw new MinimapTransferInterrupted("Transferencia do minimapa interrompida.", net); }
		catch (WebException web) {
			if (RetryNetwork(web.Status)) throw new MinimapTransferInterrupted("Transferencia do minimapa interrompida.", web);
			throw;
		}
	}

	static Stream Body(HttpWebResponse response) {
		try { return response.GetResponseStream(); }
		catch (IOException net) { throw new MinimapTransferInterrupted("Transferencia do minimapa interrompida.", net); }
		catch (WebException web) {
			if (RetryNetwork(web.Status)) throw new MinimapTransferInterrupted("Transferencia do minimapa interrompida.", web);
			throw;
		}
	}

	/// <summary>
	/// Requires a header such as "bytes 0-8388607/20000000" to match the requested span and total
	/// exactly; any other layout fails.
	/// </summary>
	static bool Range(string text, long from, long to, long total) {
		if (text == null || !text.StartsWith("bytes ", StringComparison.Ordinal)) return false;
		var slash = text.Substring(6).Split('/');
		if (slash.Length != 2) return false;
		var span = slash[0].Split('-');
		long a, b, t;
		return span.Length == 2 && long.TryParse(span[0], out a) && long.TryParse(span[1], out b) &&
			long.TryParse(slash[1], out t) && a == from && b == to && t == total;
	}

	static void Report(Action<string,int> progress, string text, long have, long size) {
		// Maps byte progress onto 5 to 70 percent; half the file gives 5 + 32 = 37. Validate
		// guarantees size is at least 1.
		if (progress != null) progress(text, 5 + (int)(have * 65 / size));
	}

	/// <summary>
	/// A missing file counts as zero bytes, so the download starts from the beginning.
	/// </summary>
	static long Length(string file) { return File.Exists(file) ? new FileInfo(file).Length : 0; }

	static string Hash(string file) {
		using (var sha = SHA256.Create())
		using (var input = File.OpenRead(file))
			return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
	}

	static void CopyChunk(Uri uri, long size, string file, long offset, long end, bool useProxy, Func<Uri,bool,HttpWebRequest> factory, int timeout, Action<string,int> progress) {
		HttpWebRequest request = factory(uri, useProxy);
		if (request == null) throw new InvalidOperationException("Minimap request factory returned no request.");
		// Redirects, decompression, cookies, credentials and caching are turned off, so the
		// headers and bytes checked below come straight from the validated URI.
		request.AllowAutoRedirect = false;
		request.AutomaticDecompression = DecompressionMethods.None;
		request.CookieContainer = null; request.Credentials = null; request.PreAuthenticate = false;
		request.Timeout = timeout; request.ReadWriteTimeout = timeout;
		request.UserAgent = "SYRAVEX-Launcher/0.15.7"; request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
		request.ConnectionGroupName = "SYRAVEX-Minimap-0.15.7"; request.Headers[HttpRequestHeader.AcceptEncoding] = "identity";
		request.AddRange(offset, end);
		try {
		using (var response = Open(request)) {
			if (!string.IsNullOrEmpty(response.ContentEncoding) || !string.IsNullOrEmpty(response.Headers[HttpResponseHeader.TransferEncoding]))
				throw new InvalidDataException("Codificacao da resposta do minimapa invalida.");
			// A server may ignore Range and answer 200 with the whole file; this is accepted only
			// with the full length and no Content-Range.
			bool whole = response.StatusCode == HttpStatusCode.OK;
			if (response.StatusCode == HttpStatusCode.PartialContent) {
				if (!Range(response.Headers[HttpResponseHeader.ContentRange], offset, end, size) || response.ContentLength != end - offset + 1)
					throw new InvalidDataException("Retomada ou tamanho do pacote de minimapa invalidos.");
			} else if (!whole || response.ContentLength != size || !string.IsNullOrEmpty(response.Headers[HttpResponseHeader.ContentRange])) {
				throw new InvalidDataException("Resposta do pacote de minimapa invalida.");
			}
			// expected is an absolute file position: a full body is read through to the end of the
			// file, not just to end.
			long expected = whole ? size : end + 1;
			using (var input = Body(response)) {
				if (input == null) throw new MinimapTransferInterrupted("O servidor nao enviou o minimapa.", null);
				var buffer = new byte[128 * 1024];
				// For a full body, bytes already saved are read and discarded; an offset of
				// 8388608 skips 64 buffers of 128 KiB.
				if (whole && offset > 0) {
					for (long skip = offset; skip > 0; ) {
						int n = ReadNetwork(input, buffer, (int)Math.Min(buffer.Length, skip));
						if (n == 0) throw new MinimapTransferInterrupted("Download do minimapa interrompido.", null);
						skip -= n;
					}
				}
				using (var output = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) {
					// The length must still equal the offset Download measured; otherwise
					// something else wrote to the file.
					if (output.Length != offset) throw new IOException("O arquivo parcial do minimapa foi alterado por outro processo.");
					output.Position = offset;
					long have = offset; var last = DateTime.UtcNow;
					while (have < expected) {
						int read = ReadNetwork(input, buffer, (int)Math.Min(buffer.Length, expected - have));
						if (read == 0) throw new MinimapTransferInterrupted("Download do minimapa interrompido.", null);
						output.Write(buffer, 0, read); have += read;
						// Progress reports are throttled to at most one every 200 ms.
						if ((DateTime.UtcNow - last).TotalMilliseconds >= 200) {
							Report(progress, "Baixando minimapa HD completo... " + (have / 1048576) + " / " + (size / 1048576) + " MB", have, size);
							last = DateTime.UtcNow;
						}
					}
					// One extra read must return 0; any further data means the body is longer than
					// declared.
					if (ReadNetwork(input, buffer, 1) != 0) throw new InvalidDataException("Resposta do minimapa excedeu o tamanho esperado.");
					// Flushing to disk lets the next loop pass measure the saved progress with
					// Length.
					output.Flush(true);
				}
			}
		}
		} catch {
			// Any failure aborts the request before rethrowing, so a half-read connection is not
			// reused.
			request.Abort(); throw;
		}
	}

	internal static void Download(Uri uri, string hash, long size, string file, Action<string,int> progress, Func<Uri,bool,HttpWebRequest> factory, Action<int> delay, long chunkBytes, int timeout) {
		Validate(uri, hash, size);
		// The injectable chunk size and timeout may not exceed the production values.
		if (factory == null || delay == null || chunkBytes < 1 || chunkBytes > ChunkBytes || timeout < 50 || timeout > IoTimeoutMilliseconds) throw new ArgumentOutOfRangeException();
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		// A file longer than the package cannot be a valid prefix, so it is removed and the
		// download restarts.
		if (Length(file) > size) File.Delete(file);
		int failures = 0; bool useProxy = false;
		while (Length(file) < size) {
			// The resume point is re-read from disk each pass; with 8388608 saved bytes, 8 MiB
			// chunks and size 10000000, end is 9999999.
			long have = Length(file), end = Math.Min(size - 1, have + chunkBytes - 1);
			Report(progress, "Baixando minimapa HD completo... " + (have / 1048576) + " / " + (size / 1048576) + " MB", have, size);
			try {
				CopyChunk(uri, size, file, have, end, useProxy, factory, timeout, progress);
				failures = 0;
			} catch (MinimapTransferInterrupted ex) {
				// On the eighth consecutive interruption it gives up, leaving the partial file in
				// place so a later call resumes from it.
				if (++failures >= MaxTransientFailures)
					throw new IOException("A conexao do minimapa foi interrompida. O progresso foi salvo; tente novamente para continuar.", ex);
				useProxy = !useProxy;
				long saved = Length(file);
				Report(progress, "Conexao interrompida. Retomando minimapa HD do ponto salvo (tentativa " + (failures + 1) + "/" + MaxTransientFailures + ")...", saved, size);
				// Backoff grows 1, 2, 4, 8 seconds for failures 1 to 4, then stays at 8 seconds.
				delay(Math.Min(8000, 1000 << Math.Min(3, failures - 1)));
			}
		}
		if (progress != null) progress("Verificando pacote completo do minimapa...", 72);
		// The whole file is rehashed; a wrong length or hash deletes it so the next call starts
		// over.
		if (Length(file) != size || Hash(file) != hash) { File.Delete(file); throw new InvalidDataException("O pacote do minimapa nao confere. Baixe novamente."); }
	}
}
