/*
 * Names the two server regions; China is zero, so it is the default value.
 */
namespace PriraFen.Core.Configuration;

public enum ServerRegion
{
  China = 0,
  Global = 1,
}
