int win32stub_placeholder;
