APP = src/bravovio_SyleLia_talnenex_/CaldeRa/bin/Debug/CaldeRa.exe
TESTS = tests/CaldeRa.Tests/bin/Debug/CaldeRa.Tests.dll

build:
	xbuild /nologo /verbosity:minimal tests/CaldeRa.Tests/CaldeRa.Tests.csproj

test: build
	MONO_REGISTRY_PATH=$$(mktemp -d) xvfb-run -a nunit-console -nologo -noresult $(TESTS)

run: build
	mono $(APP)

.PHONY: build test run
