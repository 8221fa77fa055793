// STAND-IN: not the product's cloud. A small local server on 127.0.0.1 standing in for the
// Brinelor cloud services, so the programs can be run and tested without them. The programs reach
// it through their own service-address settings (the update manager: BRINELOR_UPDATE_ROOT; the
// sign-in service: BRINELOR_DESKTOP_DOOR_BASE_URL and its client settings; the gallery:
// BRINELOR_DESKTOP_GALLERY_BASE_URL).
// Served: the update feed (software/v1/...), published by UpdateFeedPublisher from component
// folders on disk and signed with keys the stand-in creates on first start; the sign-in (door)
// service (api/v1/login...), DoorService, over HTTPS with the stand-in's own certificate; the model
// gallery (gallery/...), GalleryService; the online templates and modeling tasks
// (modeling-service/...), ModelingService; the AI CAD service's account-level calls
// (api/v1/cad/...), AiCadService; the printer firmware catalog and its images (firmware/v2/...),
// FirmwareCatalogService; the signed-in account's printers (iot-service/api/...), PrinterCloudService.
// Telemetry needs no server: the Countly stand-in sends nothing.
// The server is built by CloudStandInApp.
Brinelor.CloudStandIn.CloudStandInApp.Create(args).Run();
