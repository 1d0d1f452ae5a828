// The project's native solver for BESO.cs (loaded as "Solver.dll" / libSolver.so): stiffness
// triplet indices, assembly and sparse Cholesky solve, U'AU, and the sensitivity filter H.
#include <Eigen/Sparse>
#include <memory>
#include <mutex>
#include <vector>

using SpMat = Eigen::SparseMatrix<double>;
using RowSpMat = Eigen::SparseMatrix<double, Eigen::RowMajor>;

namespace
{
    // The filter matrix of the last GetRowSum; Flt takes its own reference, so a replacement
    // never frees a matrix that another thread is still reading.
    std::mutex filterMutex;
    std::shared_ptr<const RowSpMat> filterH;
}

extern "C" {

void PreFE(int nelx, int nely, int* ik, int* jk)
{
    for (int i = 0; i < nelx; i++) {
        for (int j = 0; j < nely; j++) {
            int e = i * nely + j;
            int n1 = (nely + 1) * i + j + 1;
            int n2 = (nely + 1) * (i + 1) + j + 1;
            int dof[8] = { 2 * n1 - 2, 2 * n1 - 1, 2 * n2 - 2, 2 * n2 - 1,
                           2 * n2, 2 * n2 + 1, 2 * n1, 2 * n1 + 1 };
            for (int k = 0; k < 8; k++) {
                for (int l = 0; l < 8; l++) {
                    ik[64 * e + 8 * k + l] = dof[k];
                    jk[64 * e + 8 * k + l] = dof[l];
                }
            }
        }
    }
}

void Assembly_Solve(int num_freeDofs, int num_allDofs, int num_triplets, int* free_dofs,
                    int* ik, int* jk, double* vk, double* F, double* U)
{
    // Position of each dof among the free ones, -1 for a fixed dof.
    std::vector<int> index(num_allDofs, -1);
    for (int i = 0; i < num_freeDofs; i++) {
        index[free_dofs[i]] = i;
    }
    // Only the lower triangle is needed by the Cholesky factorization.
    std::vector<Eigen::Triplet<double>> triplets;
    triplets.reserve(num_triplets / 2 + num_freeDofs);
    for (int c = 0; c < num_triplets; c++) {
        int r = index[ik[c]];
        int s = index[jk[c]];
        if (r >= 0 && s >= 0 && r >= s) {
            triplets.emplace_back(r, s, vk[c]);
        }
    }
    SpMat K(num_freeDofs, num_freeDofs);
    K.setFromTriplets(triplets.begin(), triplets.end());
    Eigen::VectorXd f(num_freeDofs);
    for (int i = 0; i < num_freeDofs; i++) {
        f[i] = F[free_dofs[i]];
    }
    Eigen::SimplicialLDLT<SpMat, Eigen::Lower> solver(K);
    // A singular K (e.g. an unsupported grid) leaves the displacements at zero.
    Eigen::Map<Eigen::VectorXd> u(U, num_freeDofs);
    if (solver.info() == Eigen::Success) {
        u = solver.solve(f);
    } else {
        u.setZero();
    }
}

double TransposeMultiply(int rows, int cols, double* A, double* U)
{
    double sum = 0.0;
    for (int i = 0; i < rows; i++) {
        double row = 0.0;
        for (int j = 0; j < cols; j++) {
            row += A[i * cols + j] * U[j];
        }
        sum += U[i] * row;
    }
    return sum;
}

void GetRowSum(int coo_length, int rows, int* ih, int* jh, double* vh, double* sh)
{
    std::vector<Eigen::Triplet<double>> triplets;
    triplets.reserve(coo_length);
    for (int r = 0; r < rows; r++) {
        sh[r] = 0.0;
    }
    for (int c = 0; c < coo_length; c++) {
        sh[ih[c]] += vh[c];
        triplets.emplace_back(ih[c], jh[c], vh[c]);
    }
    auto H = std::make_shared<RowSpMat>(rows, rows);
    H->setFromTriplets(triplets.begin(), triplets.end());
    std::lock_guard<std::mutex> lock(filterMutex);
    filterH = std::move(H);
}

void Flt(int dc_length, double* dc, double* sh)
{
    std::shared_ptr<const RowSpMat> H;
    {
        std::lock_guard<std::mutex> lock(filterMutex);
        H = filterH;
    }
    // No filter yet, or one built for another grid: leave dc as it is.
    if (!H || H->rows() != dc_length) {
        return;
    }
    Eigen::Map<Eigen::VectorXd> d(dc, dc_length);
    Eigen::VectorXd filtered = (*H) * d;
    for (int i = 0; i < dc_length; i++) {
        dc[i] = filtered[i] / sh[i];
    }
}

}
