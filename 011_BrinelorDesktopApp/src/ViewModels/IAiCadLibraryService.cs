/*
 * Declares what a view model can call on an AI CAD design library, with no implementation here.
 * Entries filters by a search string and hidden flag synchronously, while ReadAsync takes the same
 * pair plus reset and preserveLoaded flags. History and file lookups take an optional Guid named
 * before. Every asynchronous member accepts a CancellationToken so callers can abandon the work.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using TorviNia.AiServer.Contracts;

using Brinelor.Desktop.AiCad;
using TorviNia.Core.Models;

namespace Brinelor.Desktop.App.ViewModels;

public interface IAiCadLibraryService
{
	string AccountScope{get;}

	IReadOnlyList<AiCadLibraryEntry> Entries(string search,bool hidden);

	string Next{get;}

	Task ReadAsync(bool reset,string search,bool hidden,bool preserveLoaded,CancellationToken token);
	Task<CadDesignLibraryAssociation> ResolveAsync(AiCadLibraryEntry entry,CancellationToken token);
	Task<CadDesignStorage> StorageAsync(CancellationToken token);
	Task DeleteCloudAsync(CadDesignLibraryItem item,CancellationToken token);
	Task EditAsync(AiCadLibraryEntry entry,string title,bool? hidden,CancellationToken token);
	Task<byte[]> ThumbnailAsync(AiCadLibraryEntry entry,CancellationToken token);
	Task<CadUnifiedTaskSummary[]> HistoryAsync(string libraryId,Guid? before,CancellationToken token);
	Task<string> OpenTaskAsync(CadDesignLibraryItem item,CancellationToken token);
	Task<AiCadCloudFilePage> FileHistoryAsync(Guid projectId,Guid? before,CancellationToken token);
	Task<AiCadLocalProject> RestoreFileAsync(Guid projectId,Guid fileId,bool accepted,CancellationToken token);
	Task DeleteFileAsync(Guid projectId,Guid fileId,CancellationToken token);
	Task<CadProjectSnapshot> ReadLocalAsync(AiCadLocalProject project,CancellationToken token);
	string StatusText(AiCadLibraryEntry entry);
}
