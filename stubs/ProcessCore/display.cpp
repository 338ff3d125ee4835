// Stand-in for the maker's native ProcessCore library: the 3D display functions. The maker's library
// draws with a 3D renderer, which is not rebuilt here: this plain stand-in keeps window and element
// state, checks the arguments and draws nothing.
#include <algorithm>
#include <cctype>
#include <cstring>

#include "common.h"

namespace {

struct Window {
    bool embedded = false;
    intptr_t handle = 0;
    // Displayed model name -> whether it is shown as a plane.
    std::map<std::string, bool> elements;
};

bool initialized = false;
intptr_t nextHandle = 1;
std::map<std::string, Window> windows;

bool ValidColor(const char* color) {
    if (!color) return true;
    std::string name(color);
    std::transform(name.begin(), name.end(), name.begin(), ::tolower);
    if (name == "red" || name == "green" || name == "blue" || name == "white") return true;
    return name.size() == 7 && name[0] == '#' && std::all_of(name.begin() + 1, name.end(), ::isxdigit);
}

int Display(const char* winName, const char* modelName, float pointSize, const char* color, bool plane) {
    return Guard([&] {
        Model3D* model = nullptr;
        if (!winName) return PC_NULL;
        auto window = windows.find(winName);
        if (window == windows.end()) return PC_WINDOW;
        if (int code = FindModel(modelName, model)) return code;
        if (!(pointSize > 0) || !ValidColor(color) || (plane && !model->isPlane)) return PC_INVALID;
        window->second.elements[modelName] = plane;
        return PC_OK;
    });
}

int OpenWindow(const char* winName, bool embedded, intptr_t* handle) {
    return Guard([&] {
        if (!winName) return PC_NULL;
        if (!initialized) return PC_FAIL;
        auto [window, created] = windows.try_emplace(winName);
        if (created) window->second = Window{embedded, nextHandle++, {}};
        if (handle) *handle = window->second.handle;
        return PC_OK;
    });
}

}  // namespace

PC_API int InitializeProcessCore() {
    return Guard([] {
        initialized = true;
        return PC_OK;
    });
}

PC_API int Show3DWindow(const char* winName) { return OpenWindow(winName, false, nullptr); }

PC_API int Open3DWindow(const char* winName, int width, int height, intptr_t* handle) {
    if (!handle) return PC_NULL;
    if (width <= 0 || height <= 0) return PC_INVALID;
    return OpenWindow(winName, true, handle);
}

PC_API int TickProcessCore() {
    return Guard([] { return initialized && !windows.empty() ? PC_OK : PC_NOT_FOUND; });
}

PC_API int DisplayPointCloud(const char* winName, const char* modelName, float pointSize, const char* color) {
    return Display(winName, modelName, pointSize, color, false);
}

PC_API int DisplayPlane(const char* winName, const char* modelName, float pointSize, const char* color) {
    return Display(winName, modelName, pointSize, color, true);
}

PC_API int RemoveDisplayElement(const char* winName, const char* modelName) {
    return Guard([&] {
        if (!winName || !modelName) return PC_NULL;
        auto window = windows.find(winName);
        if (window == windows.end()) return PC_WINDOW;
        window->second.elements.erase(modelName);
        return PC_OK;
    });
}

PC_API int Close3DWindow(const char* winName) {
    return Guard([&] {
        if (!winName) return PC_NULL;
        return windows.erase(winName) ? PC_OK : PC_WINDOW;
    });
}

PC_API int CloseAllViewerWindows() {
    return Guard([] {
        for (auto it = windows.begin(); it != windows.end();) it = it->second.embedded ? std::next(it) : windows.erase(it);
        return PC_OK;
    });
}

PC_API int ShutdownProcessCore() {
    return Guard([] {
        windows.clear();
        initialized = false;
        return PC_OK;
    });
}
