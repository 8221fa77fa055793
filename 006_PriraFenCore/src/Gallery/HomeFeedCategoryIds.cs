/*
 * Constant home feed category ids for collection, featured and recommendation; featured alone is
 * negative.
 */
namespace PriraFen.Core.Gallery;

public static class HomeFeedCategoryIds
{
  public const int CollectionCategoryId = 99;
  public const int FeaturedCategoryId = -1;
  public const int RecommendationCategoryId = 88;
}
