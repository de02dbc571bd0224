/*
 * Declares two asynchronous contracts with no implementation here: one for a backend reached
 * through a base URL (information, utilization, storage, containers, power, updates, alerts, UPS,
 * logout), and one for a named torrent client that lists, adds, pauses and deletes downloads.
 */
using System;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.Versioning;

[assembly: AssemblyVersion("2.1.1.0")]
namespace NASBar
{
	public interface INasBackend
	{
		void Configure(string baseUrl, Settings settings);

		Task<string> Test();

		Task<NasInfo> Info();

		Task<Utilization> Utilization();

		Task<StorageInfo> Storage();

		Task<List<ContainerInfo>> Containers();

		Task ContainerAction(string action, ContainerInfo c);

		Task Power(string action);

		Task<string> UpdateAvailable();

		Task<List<string>> Alerts();

		Task<UpsInfo> Ups();

		Task Logout();
	}
	public interface ITorrentClient
	{
		string Name { get; }

		Task<Downloads> GetDownloads();

		Task AddUrl(string url, string destination);

		/// <summary>
		/// The choose callback receives a string and a list of TorrentFile values, and
		/// asynchronously returns a list of integers.
		/// </summary>
		Task AddTorrent(byte[] data, string fileName, string destination, Func<string, List<TorrentFile>, Task<List<int>>> choose);

		/// <summary>
		/// One method covers both directions: true pauses the given ids, false resumes them.
		/// </summary>
		Task SetPaused(IEnumerable<string> ids, bool paused);

		Task Delete(IEnumerable<string> ids);

		Task<string> Test();
	}
}
