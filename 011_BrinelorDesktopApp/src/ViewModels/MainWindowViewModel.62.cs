using CommunityToolkit.Mvvm.ComponentModel;
using Brinelor.Desktop.Account;
using Brinelor.Desktop.Accounts;
using Brinelor.Desktop.Cad.ViewModels;
using Brinelor.Desktop.Content;
using Brinelor.Desktop.Content.ViewModels;
using Brinelor.Desktop.Content.Workspace;
using Brinelor.Desktop.AiCad;
using Brinelor.Desktop.AiCad.Protocol;
using Brinelor.Desktop.CloudStorage;
using Brinelor.Desktop.CloudStorage.Contracts;
using Brinelor.Desktop.Jobs;
using Brinelor.Desktop.Jobs.Queue;
using Brinelor.Desktop.Localization;
using Brinelor.Desktop.Printers.Models;
using Brinelor.Desktop.Printers.Ui;
using Brinelor.Desktop.Resources;
using Brinelor.Desktop.Settings;
using Brinelor.Desktop.Slicing.Ui;
using Brinelor.Desktop.Update.Contracts;
using Brinelor.Desktop.Update.Core;
using Brinelor.Desktop.Update.Core.Model;
using Brinelor.Desktop.Update.Ui;
using Brinelor.Desktop.App.Models;
using Brinelor.Desktop.App.Services;
using Brinelor.Desktop.Cad.Editor3d;
using Brinelor.Desktop.Devices;
using Brinelor.Desktop.Workspace.Models;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Media.Imaging;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Highlighting;
using CommunityToolkit.Mvvm.Input;
using System.Buffers;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime;
using System.Text.Json;
using TorviNia.AiClient;
using TorviNia.AiClient.Models;
using TorviNia.AiClient.Utilities;
using TorviNia.Geometry;
using TorviNia.HostContracts;
using TorviNia.Ai.Contracts;
using TorviNia.Ai.Contracts.Analysis;
using TorviNia.Core;
using TorviNia.Importing;
using AICommand = TorviNia.Ai.Contracts.AiApplicationCommand;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject, IAsyncDisposable
{
}
