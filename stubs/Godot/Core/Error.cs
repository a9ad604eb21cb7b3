// Stand-in for the Godot engine: Error, the engine's result code (same names and order as the engine's list).
namespace Godot;

public enum Error : long
{
    Ok, Failed, Unavailable, Unconfigured, Unauthorized, ParameterRangeError, OutOfMemory, FileNotFound,
    FileBadDrive, FileBadPath, FileNoPermission, FileAlreadyInUse, FileCantOpen, FileCantWrite, FileCantRead,
    FileUnrecognized, FileCorrupt, FileMissingDependencies, FileEof, CantOpen, CantCreate, QueryFailed,
    AlreadyInUse, Locked, Timeout, CantConnect, CantResolve, ConnectionError, CantAcquireResource, CantFork,
    InvalidData, InvalidParameter, AlreadyExists, DoesNotExist, DatabaseCantRead, DatabaseCantWrite,
    CompilationFailed, MethodNotFound, LinkFailed, ScriptFailed, CyclicLink, InvalidDeclaration, DuplicateSymbol,
    ParseError, Busy, Skip, Help, Bug, PrinterOnFire,
}
