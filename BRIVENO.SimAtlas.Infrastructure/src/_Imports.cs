global using SimAtlas.utils;
global using BRIVENO.SimAtlas.Application.Common;
global using Serilog;
