/*
 * Runs one side of a length-prefixed JSON stage exchange. Frames are read from output, each stage
 * message is checked and passed to present, and a presented acknowledgement is written back on
 * input. Every frame is a 4-byte little-endian length followed by that many bytes of JSON. A
 * terminal success or failure message ends the loop, input is closed, and that message's payload
 * is returned.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Brinelor.Desktop.Cad;

/// <summary>Bounded versioned stage request/response exchange.</summary>
internal static class DesktopCadBrepStageTransport
{
	internal static async Task<byte[]> ReadAsync(Stream output, Stream input,
		Guid requestId, string fingerprint,
		IReadOnlyList<string> nodes, int requestBytes,
		Func<JsonElement, CancellationToken, Task> present,
		CancellationToken cancellationToken, Action? closeInput = null)
	{
		// Requires one to three node ids that are distinct under ordinal comparison.
		if (nodes.Count is < 1 or > 3 || nodes.Distinct(StringComparer.Ordinal).Count() != nodes.Count)
			throw new InvalidDataException("BREP_STAGE_REQUEST");
		// The request and its length prefix count against the 1 GiB cumulative budget. For
		// example, requestBytes 1000 starts the tally at 1004, and Checked(0) rejects a request
		// that alone exceeds the budget.
		var transferred = checked(requestBytes + 4L);
		var completed = 0; Guid? session = default;
		Checked(0);
		for (;;)
		{
			var header = new byte[4];
			byte[] payload;
			try
			{
				await output.ReadExactlyAsync(header.AsMemory(), cancellationToken).ConfigureAwait(false);
				var length = BinaryPrimitives.ReadInt32LittleEndian(header);
				// Each frame is capped at 256 MiB before its buffer is allocated, and zero-length
				// frames are rejected.
				if (length is < 1 or > 256 * 1024 * 1024) throw new InvalidDataException("BREP_RESPONSE_LIMIT");
				Checked(checked(length + 4)); payload = new byte[length];
				await output.ReadExactlyAsync(payload.AsMemory(), cancellationToken).ConfigureAwait(false);
			}
			catch (EndOfStreamException exception) { throw new InvalidDataException("BREP_RESPONSE_DISCONNECTED", exception); }
			using var document = JsonDocument.Parse(payload);
			var root = document.RootElement;
			if (!root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number
				|| !version.TryGetInt32(out var envelope) || envelope != 1
				|| !root.TryGetProperty("requestId", out var request) || request.ValueKind != JsonValueKind.String
				|| !request.TryGetGuid(out var response) || response != requestId
				|| !root.TryGetProperty("session", out var responseSession) || responseSession.ValueKind != JsonValueKind.String
				|| !responseSession.TryGetGuid(out var responseGuid) || (session is not null && responseGuid != session))
				throw new InvalidDataException("BREP_RESPONSE_IDENTITY");
			// The first response fixes the session, and every later response must repeat it.
			session ??= responseGuid;
			var status = root.GetProperty("status").GetString();
			if (status != "stage")
			{
				// Failure may arrive at any point, but success only after every requested node was
				// staged.
				if (status is not ("success" or "failure") || status == "success" && completed != nodes.Count)
					throw new InvalidDataException("BREP_STAGE_INCOMPLETE");
				if (closeInput is null) input.Close(); else closeInput();
				// Once input is closed the peer must send nothing more; a read that returns a byte
				// instead of end-of-stream is rejected.
				if (await output.ReadAsync(header.AsMemory(0, 1), cancellationToken).ConfigureAwait(false) != 0)
					throw new InvalidDataException("BREP_RESPONSE_TRAILING_DATA");
				return payload;
			}
			// Stages must arrive in order, with sequence 1, 2, 3 matching nodes[0], nodes[1],
			// nodes[2] and carrying the expected fingerprint; any stage beyond the list fails.
			if (completed >= nodes.Count || !root.TryGetProperty("sequence", out var sequence) || sequence.ValueKind != JsonValueKind.Number
				|| !sequence.TryGetInt32(out var ordinal) || ordinal != completed + 1
				|| root.GetProperty("node").GetString() != nodes[completed]
				|| root.GetProperty("sourceFingerprint").GetString() != fingerprint)
				throw new InvalidDataException("BREP_STAGE_IDENTITY");
			// Cloned because document is disposed at the end of this iteration.
			await present(root.Clone(), cancellationToken).ConfigureAwait(false);
			cancellationToken.ThrowIfCancellationRequested();
			var acknowledgement = JsonSerializer.SerializeToUtf8Bytes(new
			{
				version = 1, requestId, status = "presented", sequence = ordinal,
				node = nodes[completed], sourceFingerprint = fingerprint
			});
			// Acknowledgements draw on the same budget as received frames.
			Checked(checked(acknowledgement.Length + 4));
			BinaryPrimitives.WriteInt32LittleEndian(header, acknowledgement.Length);
			await input.WriteAsync(header, cancellationToken).ConfigureAwait(false);
			await input.WriteAsync(acknowledgement, cancellationToken).ConfigureAwait(false);
			await input.FlushAsync(cancellationToken).ConfigureAwait(false);
			completed++;
		}

		void Checked(int bytes)
		{
			// Rejects any addition that would take the running total past 1 GiB.
			if (bytes < 0 || bytes > 1024L * 1024 * 1024 - transferred)
				throw new InvalidDataException("BREP_CUMULATIVE_TRANSFER_LIMIT");
			transferred += bytes;
		}
	}
}
