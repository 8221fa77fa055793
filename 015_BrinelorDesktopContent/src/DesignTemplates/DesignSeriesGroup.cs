/*
 * Lists the design template series groups: Home, Engineering and Fixture.
 */
namespace Brinelor.Desktop.Content.DesignTemplates;

public enum DesignSeriesGroup
{
    Home,
    Engineering,
    Fixture
}
