/*
 * Sends progress to a parent process as one JSON object per line over an outgoing local named
 * pipe. The constructor connects first, so every report method writes to an open pipe: each builds
 * a ProgressMessage, serializes it with Json.NET and writes one line. Write and serialization
 * errors are swallowed so that reporting never halts the caller's work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using Newtonsoft.Json;

namespace Telbebex.Accounting.EuroConverter64
{
	/// <summary>
	/// Изпраща прогреса към процеса родител чрез named pipe.
	/// </summary>
	public class ProgressReporter : IDisposable
	{
		private readonly NamedPipeClientStream _pipeClient;
		private readonly StreamWriter _writer;
		private bool _disposed;

		public ProgressReporter(string pipeName)
		{
			_pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
			// Connect throws if no pipe server accepts within 10 000 ms, so construction fails
			// instead of yielding an unconnected reporter.
			_pipeClient.Connect(10000); // 10 секунди timeout
			_writer = new StreamWriter(_pipeClient) { AutoFlush = true };
		}

		public void ReportProgress(string step, int percent, string status = "ok", string message = null, string result = null)
		{
			try
			{
				var msg = new ProgressMessage
				{
					Step = step,
					Percent = percent,
					Status = status,
					Message = message,
					Result = result
				};
				var json = JsonConvert.SerializeObject(msg);
				_writer.WriteLine(json);
			}
			catch
			{
				// Ignore errors
			}
		}

		/// <summary>
		/// Percent and OverallProgress both receive overallProgress; for stage 50 at overall 30 the
		/// line carries percent 30, stageProgress 50 and overallProgress 30.
		/// </summary>
		public void ReportStageProgress(string stageName, int stageProgress, int overallProgress)
		{
			try
			{
				var msg = new ProgressMessage
				{
					Step = stageName,
					Percent = overallProgress,
					StageProgress = stageProgress,
					OverallProgress = overallProgress,
					Status = "ok"
				};
				var json = JsonConvert.SerializeObject(msg);
				_writer.WriteLine(json);
			}
			catch
			{
				// Ignore
			}
		}

		public void ReportError(string message)
		{
			// Percent -1 marks the error line; the text goes in message, and the null result is
			// left out of the JSON.
			ReportProgress("Error", -1, "error", message, null);
		}

		public void ReportDone()
		{
			ReportProgress("Done", 100, "ok", null, "success");
		}

		/// <summary>
		/// Изпраща резултатите от конверсията (диференции по сметки) с прогрес съобщението.
		/// </summary>
		public void ReportDoneWithResult(
			Dictionary<string, (decimal debit, decimal credit)> differencesPerAccount,
			decimal euroDebitTotal,
			decimal euroCreditTotal,
			decimal euroDifferencesTotal,
			string accountForDifferencesNumber)
		{
			try
			{
				var conversionResult = new ConversionResultData
				{
					DifferencesPerAccount = new Dictionary<string, DifferenceData>(),
					EuroDebitTotal = euroDebitTotal,
					EuroCreditTotal = euroCreditTotal,
					EuroDifferencesTotal = euroDifferencesTotal
				};

				// A null dictionary leaves DifferencesPerAccount empty but present, so the JSON
				// still carries an empty object for it.
				if (differencesPerAccount != null)
				{
					foreach (var kvp in differencesPerAccount)
					{
						// Each tuple is copied into a DifferenceData because tuple element names
						// are not kept at run time and would serialize as Item1 and Item2.
						conversionResult.DifferencesPerAccount[kvp.Key] = new DifferenceData
						{
							Debit = kvp.Value.debit,
							Credit = kvp.Value.credit
						};
					}
				}

				var msg = new ProgressMessage
				{
					Step = "Done",
					Percent = 100,
					Status = "ok",
					Result = "success",
					ConversionResult = conversionResult,
					AccountForDifferencesNumber = accountForDifferencesNumber
				};
				// If serialization or writing fails, the catch falls back to a plain Done line,
				// and that call swallows its own errors.
				var json = JsonConvert.SerializeObject(msg);
				_writer.WriteLine(json);
			}
			catch
			{
				// Fallback: изпраща простото съобщение ако нещо не се нареди с JSON
				ReportDone();
			}
		}

		public void Dispose()
		{
			// The flag makes every Dispose call after the first do nothing.
			if (_disposed) return;
			_disposed = true;
			try
			{
				// The writer is disposed first so any buffered text is flushed to the pipe before
				// the pipe itself is closed.
				_writer?.Dispose();
				_pipeClient?.Dispose();
			}
			catch { }
		}
	}

	public class ProgressMessage
	{
		[JsonProperty("step")]
		public string Step { get; set; }

		[JsonProperty("percent")]
		public int Percent { get; set; }

		/// <summary>
		/// Null-valued optional fields are left out of the JSON, so only ReportStageProgress lines
		/// carry stageProgress and overallProgress.
		/// </summary>
		[JsonProperty("stageProgress", NullValueHandling = NullValueHandling.Ignore)]
		public int? StageProgress { get; set; }

		[JsonProperty("overallProgress", NullValueHandling = NullValueHandling.Ignore)]
		public int? OverallProgress { get; set; }

		[JsonProperty("status")]
		public string Status { get; set; }

		[JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
		public string Message { get; set; }

		[JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)]
		public string Result { get; set; }

		[JsonProperty("conversionResult", NullValueHandling = NullValueHandling.Ignore)]
		public ConversionResultData ConversionResult { get; set; }

		[JsonProperty("accountForDifferencesNumber", NullValueHandling = NullValueHandling.Ignore)]
		public string AccountForDifferencesNumber { get; set; }
	}

	/// <summary>
	/// Резултатите от конверсията.
	/// </summary>
	public class ConversionResultData
	{
		[JsonProperty("differencesPerAccount")]
		public Dictionary<string, DifferenceData> DifferencesPerAccount { get; set; }

		[JsonProperty("euroDebitTotal")]
		public decimal EuroDebitTotal { get; set; }

		[JsonProperty("euroCreditTotal")]
		public decimal EuroCreditTotal { get; set; }

		[JsonProperty("euroDifferencesTotal")]
		public decimal EuroDifferencesTotal { get; set; }
	}

	/// <summary>
	/// Данни за една диференция за конкретна сметка.
	/// </summary>
	public class DifferenceData
	{
		[JsonProperty("debit")]
		public decimal Debit { get; set; }

		[JsonProperty("credit")]
		public decimal Credit { get; set; }
	}
}
