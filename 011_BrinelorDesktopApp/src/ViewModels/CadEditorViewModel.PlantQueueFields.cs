/*
 * Holds per-queue counters for one part of this partial view model as plain private fields. For
 * each of four prefixes there is a long generation and a long finish-request value, plus two int
 * progress values. None has an initializer, so each starts at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Brinelor.Desktop.Localization;
using TorviNia.Core.Models;
using TorviNia.Core.Templates;
using TorviNia.Geometry.Templates.Planter;
using TorviNia.Geometry.Templates.PlantClip;
using TorviNia.Geometry.Templates.PlantLabel;

namespace Brinelor.Desktop.App.ViewModels;

public sealed partial class CadEditorViewModel : ObservableObject
{
    private int _plqProgress;
    // 队列世代：只有该世代的点击可以真正开始一次处理
    private long _pfrQueueGeneration;
    private long _pfrFinishRequest;
    private long _pclQueueGeneration;
    private long _pclFinishRequest;
    private int _pclProgress;
    private long _plnQueueGeneration;
    private long _plnFinishRequest;
    private long _pltQueueGeneration;
    private long _pltFinishRequest;
}
