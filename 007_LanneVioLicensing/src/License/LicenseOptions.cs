namespace LanneVio.Licensing.License;
