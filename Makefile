APP = src/CaldeRa/bin/Debug/CaldeRa.exe
TESTS = tests/CaldeRa.Tests/bin/Debug/CaldeRa.Tests.dll
PTYSHIM = $(CURDIR)/stubs/zendatix115/libptyshim.so

build:
	xbuild /nologo /verbosity:minimal tests/CaldeRa.Tests/CaldeRa.Tests.csproj
	gcc -shared -fPIC -o $(PTYSHIM) stubs/zendatix115/ptyshim.c -ldl
	gcc -shared -fPIC -o $(dir $(APP))libuser32.so stubs/user32/user32.c
	mcs -nologo -r:System.Windows.Forms.dll -out:$(dir $(APP))SerialEvents.exe stubs/SerialEvents/SerialEvents.cs
	cp $(dir $(APP))libuser32.so $(dir $(TESTS))

test: build
	MONO_REGISTRY_PATH=$$(mktemp -d) xvfb-run -a env LD_PRELOAD=$(PTYSHIM) nunit-console -nologo -noresult -noshadow $(TESTS)

run: build
	(sleep 1; LD_PRELOAD=$(PTYSHIM) mono $(dir $(APP))SerialEvents.exe & \
	while kill -0 $$! && kill -0 $$$$; do sleep 1; done 2>/dev/null; kill $$! $$$$ 2>/dev/null) & \
	exec python3 stubs/zendatix115/zendatix115.py

.PHONY: build test run
