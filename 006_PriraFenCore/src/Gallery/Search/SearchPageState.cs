/*
 * Search page states, with the initial view split by whether search history exists.
 */
namespace PriraFen.Core.Gallery.Search;

public enum SearchPageState
{
  InitialWithHistory = 0,
  InitialEmpty = 1,
  Loading = 2,
  Results = 3,
  NoResults = 4,
  Error = 5,
}
