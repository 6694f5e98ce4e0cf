APP = src/bravovio_SyleLia_talnenex_/CaldeRa/bin/Debug/CaldeRa.exe
TESTS = tests/CaldeRa.Tests/bin/Debug/CaldeRa.Tests.dll
PTYSHIM = $(CURDIR)/stubs/zendatix115/libptyshim.so

build:
	xbuild /nologo /verbosity:minimal tests/CaldeRa.Tests/CaldeRa.Tests.csproj
	gcc -shared -fPIC -o $(PTYSHIM) stubs/zendatix115/ptyshim.c -ldl
	gcc -shared -fPIC -o $(dir $(APP))libuser32.so stubs/user32/user32.c
	cp $(dir $(APP))libuser32.so $(dir $(TESTS))

test: build
	MONO_REGISTRY_PATH=$$(mktemp -d) xvfb-run -a env LD_PRELOAD=$(PTYSHIM) nunit-console -nologo -noresult -noshadow $(TESTS)

run: build
	python3 stubs/zendatix115/zendatix115.py > zendatix115.log & \
	LD_PRELOAD=$(PTYSHIM) mono $(APP); kill $$!

.PHONY: build test run
