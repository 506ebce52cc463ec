# Builds the agent and the stand-ins in stubs/, runs the tests, and starts the agent on the stand-ins in run/.
export LD_LIBRARY_PATH := $(CURDIR)/build
export PATH := $(CURDIR)/stubs:$(PATH)
INIT_EXE = run/C:\Program Files\VALRIVIA\Agent\sbin\init.exe

test: build/libwtsapi32.dll.so
	dotnet test tests

start: build/libwtsapi32.dll.so
	mkdir -p run
	touch run/sessions
	ln -sfn ../stubs/init '$(INIT_EXE)'
	cd run && dotnet run --project ../src/cli-net-counter-agent

# .NET looks for both spellings that cli.cs imports, wtsapi32.dll and Wtsapi32.dll, on LD_LIBRARY_PATH
build/libwtsapi32.dll.so: stubs/wtsapi32.c
	mkdir -p build
	gcc -Wall -shared -fPIC -o $@ $<
	ln -sfn libwtsapi32.dll.so build/libWtsapi32.dll.so

.PHONY: test start
