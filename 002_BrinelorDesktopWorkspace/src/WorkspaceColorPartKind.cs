/*
 * Three kinds a color part can be: main, named or manual.
 */
namespace Brinelor.Desktop.Workspace;

public enum WorkspaceColorPartKind { Main, Named, Manual }
