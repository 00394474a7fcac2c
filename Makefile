STUBS = stubs/libSiUSBXp.so stubs/ptymodem.so stubs/serialdev
CFLAGS = -O2 -Wall
# The stand-ins: the USBXpress library is found through LD_LIBRARY_PATH, the pty shim is preloaded.
STUB_ENV = LD_LIBRARY_PATH=$(CURDIR)/stubs$${LD_LIBRARY_PATH:+:$$LD_LIBRARY_PATH} LD_PRELOAD=$(CURDIR)/stubs/ptymodem.so

.PHONY: all test example clean

all: $(STUBS)

stubs/libSiUSBXp.so: stubs/SiUSBXp.c stubs/device.c
	$(CC) $(CFLAGS) -shared -fPIC -o $@ $^ -lpthread

stubs/ptymodem.so: stubs/ptymodem.c
	$(CC) $(CFLAGS) -shared -fPIC -o $@ $< -ldl

stubs/serialdev: stubs/serialdev.c stubs/device.c
	$(CC) $(CFLAGS) -o $@ $^

test: $(STUBS)
	$(STUB_ENV) dotnet test tests/Norberio.DevComm.Tests.csproj

clean:
	rm -f $(STUBS)
	rm -rf src/bin src/obj tests/bin tests/obj example/bin example/obj

# make example ARGS="usb 0 upk300": runs the example on the stand-ins; a serial one gets stubs/serialdev.
ARGS ?= serial 5
example: $(STUBS)
	dotnet build -v q example/Example.csproj
	set -- $(ARGS); if [ "$$1" = serial ]; then stubs/serialdev COM$$2 & dev=$$!; \
	  for i in $$(seq 50); do [ -e COM$$2 ] || sleep 0.1; done; fi; \
	$(STUB_ENV) mono example/bin/Debug/net48/Example.exe $(ARGS); rc=$$?; \
	[ -z "$$dev" ] || kill $$dev; exit $$rc
