// Usings for every file of the game. They live here, not in the csproj, so the Godot build and the stand-in
// build (stubs/Run) see the same ones; both keep ImplicitUsings off.
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Threading.Tasks;
global using FileAccess = Godot.FileAccess;                     // not System.IO's
global using RatingPool = BriviNo.Core.Rating.RatingCategory;   // as in BriviNoShared/src/RatingPool.cs
