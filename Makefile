# Builds the Revit add-in, lays each Revit year's build out as payload/<year>/ (net48 for
# 2021–2024, net8.0-windows for 2025–2027), zips it, and builds the installer with the zip
# embedded as the resource PayloadZip. `make test` builds through the same path, then tests.
CONFIG ?= Release
ADDIN_BIN := Ixnonex.Revit/bin/$(CONFIG)
LAYOUT := artifacts/layout

.PHONY: revit-installer test example

revit-installer:
	dotnet build Ixnonex.Revit/Ixnonex.Revit.csproj -c $(CONFIG)
	rm -rf $(LAYOUT) artifacts/payload.zip
	for year in 2021 2022 2023 2024; do mkdir -p $(LAYOUT)/payload/$$year && cp -R $(ADDIN_BIN)/net48/. $(LAYOUT)/payload/$$year/; done
	for year in 2025 2026 2027; do mkdir -p $(LAYOUT)/payload/$$year && cp -R $(ADDIN_BIN)/net8.0-windows/. $(LAYOUT)/payload/$$year/; done
	find $(LAYOUT) -name logs.txt -delete
	cd $(LAYOUT) && zip -qr ../payload.zip payload
	dotnet build EvvaRel/EvvaRel.csproj -c $(CONFIG)

test: revit-installer
	dotnet test tests/Ixnonex.Tests/Ixnonex.Tests.csproj -c $(CONFIG)

example:
	dotnet build Ixnonex.Revit/Ixnonex.Revit.csproj -c $(CONFIG) -f net8.0-windows
	dotnet run --project Ixnonex.Revit/example/RevitHostExample.csproj -c $(CONFIG) -- $(ADDIN_BIN)/net8.0-windows/Ixnonex.Revit.dll
