global using ServiceLib;
global using ServiceLib.Common;
global using ServiceLib.Enums;
global using ServiceLib.Handler;
global using ServiceLib.Manager;
global using ServiceLib.Models.Configs;
global using ServiceLib.Models.Dto;
global using ServiceLib.Models.Entities;
global using Xunit;

// The families share the app singletons (config, store, core): their tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
