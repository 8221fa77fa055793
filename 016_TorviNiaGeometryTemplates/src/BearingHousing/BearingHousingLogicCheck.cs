namespace TorviNia.Geometry.Templates.BearingHousing;
